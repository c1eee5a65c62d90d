// Stand-in for the phone, run by a person: `dotnet run --project stubs/Device` starts the app as Android does,
// prints the screen, then reads one command a line from standard input, runs it until the app is idle and prints
// the screen again. Settings: PRILELIX_DATA_DIR (the phone's storage, default ./device-data) and
// PRILELIX_API_URL (read by the app; default http://127.0.0.1:5080/).
using System;
using System.Globalization;
using System.Linq;
using PrileLix.Device;
using Xamarin.Forms;

const string Help = @"commands (NAME = x:Name, visible text or #N as numbered on the screen; put ""quotes"" round a NAME with spaces):
  tap NAME|TEXT|#N          type NAME TEXT           pick NAME ITEM          select LIST ROW-TEXT|INDEX
  toggle NAME               date NAME yyyy-mm-dd     answer BUTTON|ACCOUNT   answer   (cancels the sign-in)
  hold LIST ROW-TEXT|INDEX  (long press: the row's context actions, then 'answer' one)       pull LIST (refresh)
  back                      photo PATH               file PATH               draw NAME x,y x,y ...
  network on|off            sleep                    resume                  jobs
  screen                    help                     quit";

string dataDirectory = Environment.GetEnvironmentVariable("PRILELIX_DATA_DIR") is { Length: > 0 } d ? d : "device-data";
using var phone = new Phone(dataDirectory);
Console.WriteLine($"PrileLix on the phone stand-in — data folder {phone.DataDirectory}, API {PrileLix.Settings.API_URL}");
Console.WriteLine("'help' lists the commands.");
phone.Start();
Console.Write(phone.Screen());

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    var (command, rest) = Split(line);
    if (command == "quit") break;
    try
    {
        switch (command)
        {
            case "tap": phone.Tap(Unquote(rest)); break;
            case "type": { var (name, text) = Split(rest); phone.Type(name, Unquote(text)); break; }
            case "pick": { var (name, item) = Split(rest); phone.Pick(name, Unquote(item)); break; }
            case "select": { var (list, row) = Split(rest); phone.Select(list, Unquote(row)); break; }
            case "toggle": phone.Toggle(Unquote(rest)); break;
            case "pull": phone.Pull(Unquote(rest)); break;
            case "hold": { var (list, row) = Split(rest); phone.LongPress(list, Unquote(row)); break; }
            case "date":
                {
                    var (name, text) = Split(rest);
                    if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                        throw new PhoneException("A date is written yyyy-mm-dd");
                    phone.Date(name, date);
                    break;
                }
            case "answer": phone.Answer(Unquote(rest)); break;
            case "back": phone.Back(); break;
            case "photo": phone.HandPhoto(Unquote(rest)); break;
            case "file": phone.HandFile(Unquote(rest)); break;
            case "draw":
                {
                    var (name, text) = Split(rest);
                    var points = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(ParsePoint).ToList();
                    phone.Draw(name, points);
                    break;
                }
            case "network" when rest == "on" || rest == "off": phone.Network(rest == "on"); break;
            case "sleep": phone.Sleep(); break;
            case "resume": phone.Resume(); break;
            case "jobs": Console.WriteLine("jobs run: " + string.Join(", ", phone.RunJobs().DefaultIfEmpty("none"))); break;
            case "screen": break;
            default: Console.WriteLine(Help); continue;
        }
    }
    catch (PhoneException e)
    {
        Console.WriteLine("! " + e.Message);
        continue;
    }
    Console.Write(phone.Screen());
}

// The first word (or "quoted words") and the rest of the line.
static (string Word, string Remainder) Split(string text)
{
    text = text.Trim();
    if (text.StartsWith("\"") && text.IndexOf('"', 1) is int end && end > 0)
        return (text.Substring(1, end - 1), text.Substring(end + 1).Trim());
    int space = text.IndexOf(' ');
    return space < 0 ? (text, "") : (text.Substring(0, space), text.Substring(space + 1).Trim());
}

static string Unquote(string text)
    => text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;

static Point ParsePoint(string text)
{
    var parts = text.Split(',');
    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
        return new Point(x, y);
    throw new PhoneException($"A point is written x,y (not '{text}')");
}
