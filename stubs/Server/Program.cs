// Stand-in for the company's web API: runs the server with the settings from the environment
// (PRILELIX_SERVER_URL, PRILELIX_SERVER_DATA) until Ctrl+C.
using PrileLix.Server;

string url = Environment.GetEnvironmentVariable("PRILELIX_SERVER_URL") is { Length: > 0 } u ? u : ServerHost.DefaultUrl;
string data = Environment.GetEnvironmentVariable("PRILELIX_SERVER_DATA") is { Length: > 0 } d ? d : ServerHost.DefaultDataFile;

var app = ServerHost.Start(url, data, log: true);
Console.WriteLine($"PrileLix server stand-in listening on {url} (127.0.0.1), data from {data}. Ctrl+C stops it.");
app.WaitForShutdown();
