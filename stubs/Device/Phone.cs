// Stand-in for the phone: starts the app from its Android head as Android does (StandInPhone.StartApp), shows
// its alerts, context actions and the sign-in prompt, and acts as the user's fingers: each command runs until the
// app is idle. The console program (Program.cs) and the tests drive the app through this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PrileLix.Device
{
    // A command the phone cannot carry out (no such element, an alert is in the way...): the user's mistake, not the app's.
    public sealed class PhoneException : Exception
    {
        public PhoneException(string message) : base(message) { }
    }

    // An open alert, a row's context actions or a date dialog, with its buttons in the order shown.
    public sealed class Dialog
    {
        internal Dialog(string kind, string title, string message, IReadOnlyList<string> buttons, Action<string> answer, Action dismiss)
        {
            Dismiss = dismiss;
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons;
            Answer = answer;
        }

        public string Kind { get; }        // "alert", "context actions" or "date dialog"
        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Buttons { get; }
        internal Action<string> Answer { get; }
        internal Action Dismiss { get; }   // the back button: as Android cancels the dialog
    }

    public sealed partial class Phone : IDisposable
    {
        public const double ScreenWidth = 360, ScreenHeight = 640;
        const string DateDialog = "date dialog", DayFormat = "yyyy-MM-dd";

        // The phone's language and region (a phone always has one; the process may run with none).
        public static readonly CultureInfo Locale = CultureInfo.GetCultureInfo("en-CA");

        readonly object gate = new object();
        readonly List<Dialog> dialogs = new List<Dialog>();
        readonly List<string> reports = new List<string>();
        readonly List<Exception> crashes = new List<Exception>();
        int crashesShown;
        (Activity Caller, int RequestCode, Intent Intent)? signIn;
        long strokeId;

        // The phone's storage for the app (StandInPhone.DataDirectory).
        public Phone(string dataDirectory)
        {
            DataDirectory = Path.GetFullPath(dataDirectory);
            StandInPhone.Opened += OnOpened;
            StandInPhone.ActivityForResultHandler = OnActivityForResult;
            MainLoop.UnhandledException += OnCrash;
        }

        public string DataDirectory { get; }

        // How long one command may run before the phone gives up waiting for the app to be idle.
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

        // False when the last command left the app still busy after Timeout.
        public bool IsIdle { get; private set; } = true;

        // ================= start =================

        // Starts the app as Android starts a new process of it: the phone forgets what it held in memory, then
        // creates the head's [Application] and its MainLauncher activity and runs them until the app is idle.
        public void Start()
        {
            var previous = SynchronizationContext.Current;
            MainLoop.Attach(); // this thread is the app's main thread; Act installs the loop's context while the app runs
            SynchronizationContext.SetSynchronizationContext(previous);
            MainLoop.Reset();
            StandInPhone.Reset();
            lock (gate) { dialogs.Clear(); reports.Clear(); crashes.Clear(); }
            signIn = null;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Locale;
            StandInPhone.DataDirectory = DataDirectory;
            StandInPhone.ReadManifest(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"), Path.Combine(AppContext.BaseDirectory, "Resources"));
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlert);
            var head = Assembly.Load("PrileLix.Android");
            Act(() => StandInPhone.StartApp(head));
        }

        public void Dispose()
        {
            StandInPhone.Opened -= OnOpened;
            StandInPhone.ActivityForResultHandler = null;
            MainLoop.UnhandledException -= OnCrash;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
        }

        // ================= what the phone holds =================

        // The open alerts, context actions and date dialogs, oldest first; the one on top (the last opened), or null.
        public IReadOnlyList<Dialog> Dialogs { get { lock (gate) return dialogs.ToList(); } }
        public Dialog OpenDialog { get { lock (gate) return dialogs.LastOrDefault(); } }

        // The sign-in prompt's authority while it covers the app, else null.
        public string SignInPrompt => signIn?.Intent.GetStringExtra(StandInPhone.ExtraAuthority);

        // What the phone opened or reported (mail, dialler, browser, files, camera, errors) during the last command.
        public IReadOnlyList<string> Reports { get { lock (gate) return reports.ToList(); } }

        // Unhandled exceptions of the app since it started (on a phone: the app crashed).
        public IReadOnlyList<Exception> Crashes { get { lock (gate) return crashes.ToList(); } }

        // True while the app's activity is in the foreground.
        public bool InForeground => StandInPhone.CurrentActivity?.State == Activity.LifeState.Resumed;

        // ================= commands =================

        // Taps a button, toolbar item, switch, check box, radio button, list row, or a view with a tap gesture
        // (or the nearest such around the element named); "#N" is the N-th tappable element as printed.
        public void Tap(string target)
        {
            var element = Tappable(target);
            Act(() => Press(element));
        }

        // Taps an element the phone shows (one of Visible()), or the nearest tappable element around it.
        public void Tap(Element element)
        {
            RequireScreen();
            var tappable = element;
            while (tappable != null && !(tappable is Page) && !IsTappable(tappable)) tappable = tappable.Parent;
            if (tappable == null || tappable is Page) throw new PhoneException($"'{element}' cannot be tapped");
            if (!IsEnabled(tappable)) throw new PhoneException($"'{element}' is disabled");
            Act(() => Press(tappable));
        }

        public void Type(string name, string text)
        {
            RequireScreen();
            var input = Find<InputView>(name);
            if (!IsEnabled(input) || input.IsReadOnly) throw new PhoneException($"'{name}' does not take text");
            Act(() => input.SetValueFromRenderer(InputView.TextProperty, text));
        }

        public void Pick(string name, string item)
        {
            RequireScreen();
            var picker = Find<Picker>(name);
            if (!IsEnabled(picker)) throw new PhoneException($"'{name}' is disabled");
            int index = IndexOf(picker.Items.ToList(), item);
            if (index < 0) throw new PhoneException($"'{name}' has no item '{item}' (items: {string.Join(", ", picker.Items)})");
            Act(() => picker.SetValueFromRenderer(Picker.SelectedIndexProperty, index));
        }

        // Selects a row of a list (ListView or CollectionView) by its index or one of its texts.
        public void Select(string list, string row)
        {
            RequireScreen();
            var view = Find<Xamarin.Forms.View>(list, v => v is ListView || v is CollectionView);
            var rows = RowsOf(view);
            int index = int.TryParse(row, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < rows.Count ? i
                : IndexOf(rows.Select(r => RowTexts(r)).ToList(), row);
            if (index < 0) throw new PhoneException($"'{list}' has no row '{row}'");
            Act(() => SelectRow(view, index));
        }

        // Pulls a list (ListView) or a RefreshView down, as the user does to refresh it.
        public void Pull(string name)
        {
            RequireScreen();
            var view = Find<Xamarin.Forms.View>(name, v => v is ListView || v is RefreshView);
            Act(() => { if (view is ListView list) list.SendRefreshing(); else ((RefreshView)view).SendRefresh(); });
        }

        // Long-presses a row of a ListView (by index or text): its cell's context actions open, as Android shows them;
        // 'Answer' one of them, or 'Back' to close them.
        public void LongPress(string list, string row)
        {
            RequireScreen();
            var view = Find<ListView>(list);
            var rows = RowsOf(view);
            int index = int.TryParse(row, NumberStyles.None, CultureInfo.InvariantCulture, out int i) && i < rows.Count ? i
                : IndexOf(rows.Select(r => RowTexts(r)).ToList(), row);
            if (index < 0) throw new PhoneException($"'{list}' has no row '{row}'");
            var actions = ((Cell)rows[index]).ContextActions.Where(a => a.IsEnabled).ToList();
            if (actions.Count == 0) throw new PhoneException($"Row '{row}' of '{list}' has no context actions");
            lock (gate) dialogs.Add(new Dialog("context actions", "row " + index, null, actions.Select(a => a.Text).ToList(),
                b => actions.First(a => a.Text == b).Activate(), () => { }));
        }

        public void Toggle(string name)
        {
            RequireScreen();
            var element = Find<Xamarin.Forms.View>(name, v => v is Switch || v is CheckBox || v is RadioButton);
            if (!IsEnabled(element)) throw new PhoneException($"'{name}' is disabled");
            Act(() => Press(element));
        }

        // Picks the date in the open date dialog, else taps the date picker to open its dialog and picks it there.
        public void Date(string name, DateTime date)
        {
            if (OpenDialog?.Kind != DateDialog)
            {
                RequireScreen();
                var picker = Find<DatePicker>(name);
                if (!IsEnabled(picker)) throw new PhoneException($"'{name}' is disabled");
                Act(() => picker.Focus());
            }
            var dialog = OpenDialog is { Kind: DateDialog } open ? open : throw new PhoneException($"'{name}' opened no date dialog");
            lock (gate) dialogs.Remove(dialog);
            Act(() => dialog.Answer(date.ToString(DayFormat, CultureInfo.InvariantCulture)));
        }

        // Answers the sign-in prompt (the account; empty = cancel), else the open alert or context actions (a button's text).
        public void Answer(string text)
        {
            text = (text ?? "").Trim();
            if (signIn is var (caller, requestCode, _))
            {
                signIn = null;
                Act(() => StandInPhone.AnswerSignIn(caller, requestCode, text));
                return;
            }
            var dialog = OpenDialog ?? throw new PhoneException("Nothing to answer: no alert, context actions, date dialog or sign-in prompt is open");
            var button = dialog.Buttons.FirstOrDefault(b => string.Equals(b, text, StringComparison.OrdinalIgnoreCase))
                ?? throw new PhoneException($"The {dialog.Kind} has no button '{text}' (buttons: {string.Join(", ", dialog.Buttons)})");
            lock (gate) dialogs.Remove(dialog);
            Act(() => dialog.Answer(button));
        }

        // The back button: it cancels the sign-in prompt or the open alert, else goes to MainActivity.OnBackPressed.
        public void Back()
        {
            if (signIn != null) { Answer(""); return; }
            var dialog = OpenDialog;
            if (dialog != null)
            {
                lock (gate) dialogs.Remove(dialog);
                Act(dialog.Dismiss);
                return;
            }
            if (!InForeground) throw new PhoneException("The app is in the background: resume it first");
            Act(StandInPhone.Back);
        }

        // What the next camera or gallery pick returns, and what the next file pick returns.
        public void HandPhoto(string path) { string file = Existing(path); Act(() => StandInPhone.HandPhoto(file)); }
        public void HandFile(string path) { string file = Existing(path); Act(() => StandInPhone.HandFile(file)); }

        // A stroke through the touch effect on the named view (or the nearest one around it), at view coordinates.
        public void Draw(string name, IReadOnlyList<Point> points)
        {
            if (points.Count == 0) throw new PhoneException("A stroke needs at least one point");
            RequireScreen();
            var element = Find<Element>(name);
            Effect effect = null;
            for (var e = element; e != null && effect == null; e = e.Parent)
                effect = e.Effects.FirstOrDefault(f => f.GetType().GetMethod("OnTouchAction") != null);
            if (effect == null) throw new PhoneException($"'{name}' takes no touches");
            var onTouch = effect.GetType().GetMethod("OnTouchAction");
            var argsType = onTouch.GetParameters()[1].ParameterType;
            var typeEnum = argsType.GetConstructors()[0].GetParameters()[1].ParameterType;
            long id = ++strokeId;
            void Touch(string type, Point at, bool inContact)
                => onTouch.Invoke(effect, new object[] { effect.Element, Activator.CreateInstance(argsType, id, Enum.Parse(typeEnum, type), at, inContact) });
            Act(() =>
            {
                Touch("Pressed", points[0], true);
                foreach (var point in points.Skip(1)) Touch("Moved", point, true);
                Touch("Released", points[points.Count - 1], false);
            });
        }

        public void Network(bool on) => Act(() => StandInPhone.Network = on);

        // The home button, and back to the app.
        public void Sleep() => Act(StandInPhone.MoveToBackground);
        public void Resume() => Act(StandInPhone.BringToForeground);

        // Runs the registered background jobs as the OS would; returns the identifiers of those that ran.
        public IReadOnlyList<string> RunJobs()
        {
            IReadOnlyList<string> ran = Array.Empty<string>();
            Act(() =>
            {
                var jobs = StandInPhone.RunJobs();
                if (!MainLoop.RunUntil(() => jobs.IsCompleted, Timeout)) throw new PhoneException("The background jobs did not finish in time");
                ran = jobs.Result.Select(j => j.Identifier).ToList();
            });
            return ran;
        }

        // ================= the machinery =================

        // Runs a user action on the main thread, then lets the app run (and lays out what it shows) until idle.
        void Act(Action action)
        {
            lock (gate) { reports.Clear(); crashesShown = crashes.Count; }
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(MainLoop.Context);
            try
            {
                try { action(); }
                catch (TargetInvocationException e) when (e.InnerException != null) { OnCrash(e.InnerException); }
                catch (Exception e) when (!(e is PhoneException)) { OnCrash(e); }
                IsIdle = MainLoop.RunUntilIdle(Timeout);
                for (int i = 0; i < 3 && LayOut(); i++) IsIdle = MainLoop.RunUntilIdle(Timeout);
                ShowDateDialog();
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        static string Existing(string path)
            => File.Exists(path) ? Path.GetFullPath(path) : throw new PhoneException("No such file: " + path);

        void Press(Element element)
        {
            switch (element)
            {
                case Button button:
                    button.SendPressed();
                    button.SendReleased();
                    button.SendClicked();
                    break;
                case MenuItem item:
                    item.Activate();
                    break;
                case Switch toggle:
                    toggle.SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                    break;
                case CheckBox box:
                    box.SetValueFromRenderer(CheckBox.IsCheckedProperty, !box.IsChecked);
                    break;
                case RadioButton radio:
                    radio.SetValueFromRenderer(RadioButton.IsCheckedProperty, true);
                    break;
                case Cell cell:
                    SelectRow((Xamarin.Forms.View)cell.Parent, RowsOf((Xamarin.Forms.View)cell.Parent).IndexOf(cell));
                    break;
                case Xamarin.Forms.View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) tap.SendTapped(view);
                    break;
                case Xamarin.Forms.View view when view.Parent is CollectionView list:
                    SelectRow(list, RowsOf(list).IndexOf(view));
                    break;
            }
        }

        static void SelectRow(Xamarin.Forms.View list, int index)
        {
            if (list is ListView listView) { listView.NotifyRowTapped(index); return; }
            var collection = (CollectionView)list; // the app's collection views select one item (or none)
            if (collection.SelectionMode == SelectionMode.Single)
                collection.SetValueFromRenderer(CollectionView.SelectedItemProperty, collection.RealizedItems[index].BindingContext);
        }

        // Gives the top page the screen's size and each element its requested size or its parent's.
        bool LayOut()
        {
            bool changed = false;
            void Place(Element element, double width, double height)
            {
                if (element is VisualElement visual)
                {
                    if (visual.WidthRequest > 0) width = visual.WidthRequest;
                    if (visual.HeightRequest > 0) height = visual.HeightRequest;
                    if (visual.Width != width || visual.Height != height)
                    {
                        visual.Layout(new Rectangle(0, 0, width, height));
                        changed = true;
                    }
                }
                foreach (var child in element.LogicalChildren.ToList()) Place(child, width, height);
            }
            var page = TopPage;
            if (page != null) Place(page, ScreenWidth, ScreenHeight);
            return changed;
        }

        // As Xamarin.Forms' popup manager on Android, alerts of a page the app no longer (or not yet) shows, whose
        // renderer is gone, are not shown (and never answered).
        static bool IsShown(Page page)
        {
            Element e = page;
            while (e != null && !(e is Xamarin.Forms.Application)) e = e.Parent;
            return e != null && e == Xamarin.Forms.Application.Current;
        }

        void OnAlert(Page page, AlertArguments args)
        {
            if (!IsShown(page)) return;
            var buttons = new List<string>();
            if (args.Accept != null) buttons.Add(args.Accept);
            buttons.Add(args.Cancel);
            lock (gate) dialogs.Add(new Dialog("alert", args.Title, args.Message, buttons, b => args.SetResult(b == args.Accept), () => args.SetResult(false)));
        }

        // As Android's date picker renderer, a date picker that takes the focus (the user's tap, or the app's Focus(); hidden
        // or not) opens its date dialog at its date; the dialog sets the date picked, and OK, Cancel or back close it.
        void ShowDateDialog()
        {
            var page = TopPage;
            var picker = page == null ? null : Below(page, hiddenToo: true).OfType<DatePicker>().FirstOrDefault(p => p.IsFocused);
            lock (gate)
                if (picker != null && !dialogs.Any(d => d.Kind == DateDialog))
                    dialogs.Add(new Dialog(DateDialog, picker.StyleId, picker.Date.ToString(DayFormat, CultureInfo.InvariantCulture), new[] { "OK", "Cancel" }, b =>
                    {
                        if (DateTime.TryParseExact(b, DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                            picker.SetValueFromRenderer(DatePicker.DateProperty, day);
                        picker.Unfocus();
                    }, picker.Unfocus));
        }

        void OnActivityForResult(Activity caller, Intent intent, int requestCode)
        {
            if (intent.Action != StandInPhone.SignInAction) throw new ActivityNotFoundException("No Activity found to handle " + intent.Action);
            signIn = (caller, requestCode, intent);
        }

        void OnOpened(string line) { lock (gate) reports.Add(line); }

        void OnCrash(Exception e) { lock (gate) crashes.Add(e); }
    }
}
