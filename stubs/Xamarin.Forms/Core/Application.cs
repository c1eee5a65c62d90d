// Stand-in for Xamarin.Forms (not served here): the application, the device's main thread,
// DependencyService, MessagingCenter and Command.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public class Application : Element, IResourcesProvider
    {
        static Application current;
        Page mainPage;
        ResourceDictionary resources;

        public Application()
        {
            current = this;
            NavigationProxy = new NavigationProxy(this);
        }

        public static Application Current
        {
            get => current;
            set => current = value;
        }

        internal NavigationProxy NavigationProxy { get; }

        // Raised when the main page is replaced, so the platform can show the new one.
        internal event EventHandler MainPageChanged;

        /// <summary>
        /// This stub accepts null and is then left with no main page; Xamarin.Forms throws
        /// ArgumentNullException when MainPage is set to null.
        /// </summary>
        public Page MainPage
        {
            get => mainPage;
            set
            {
                if (mainPage == value) return;
                var old = mainPage;
                if (old != null)
                {
                    if (IsShown) old.SendDisappearing();
                    OnChildRemoved(old);
                }
                mainPage = value;
                if (value != null)
                {
                    OnChildAdded(value);
                    if (IsShown) value.SendAppearing();
                }
                OnPropertyChanged(nameof(MainPage));
                MainPageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        // True once the platform shows the application (LoadApplication).
        internal bool IsShown { get; private set; }

        public bool IsResourcesCreated => resources != null;

        public ResourceDictionary Resources
        {
            get => resources ?? (resources = new ResourceDictionary());
            set => resources = value;
        }

        /// <summary>
        /// In this stub this is a plain in-memory dictionary that nothing loads or saves;
        /// Xamarin.Forms persists Application.Properties through the platform, so values survive a
        /// restart.
        /// </summary>
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }

        // Called by the platform.
        internal void SendShown()
        {
            IsShown = true;
            (NavigationProxy.ModalStack.LastOrDefault() ?? mainPage)?.SendAppearing();
        }

        public void SendStart() => OnStart();
        public void SendSleep() => OnSleep();
        public void SendResume() => OnResume();
    }

    public enum TargetIdiom { Unsupported, Phone, Tablet, Desktop, TV, Watch }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        public static string RuntimePlatform { get; internal set; } = "";
        public static TargetIdiom Idiom { get; internal set; } = TargetIdiom.Phone;
        /// <summary>
        /// A fixed value in this stub; Xamarin.Forms reports the device's own layout direction,
        /// which can be right-to-left.
        /// </summary>
        public static FlowDirection FlowDirection => FlowDirection.LeftToRight;

        public static bool IsInvokeRequired => !MainLoop.IsMainThread;

        public static void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public static Task InvokeOnMainThreadAsync(Action action)
            => InvokeOnMainThreadAsync(() => { action(); return Task.CompletedTask; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
            => InvokeOnMainThreadAsync(() => Task.FromResult(func()));

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask)
            => InvokeOnMainThreadAsync(async () => { await funcTask(); return true; });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(async () =>
            {
                try { tcs.SetResult(await funcTask()); }
                catch (Exception e) { tcs.SetException(e); }
            });
            return tcs.Task;
        }

        public static void StartTimer(TimeSpan interval, Func<bool> callback) => MainLoop.StartTimer(interval, callback);

        /// <summary>
        /// This stub returns one fixed size for each NamedSize and ignores targetElementType and
        /// useOldSizes; Xamarin.Forms asks the running platform, so its sizes differ by device and
        /// by control type.
        /// </summary>
        public static double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes = false)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public static double GetNamedSize(NamedSize size, Element targetElement) => GetNamedSize(size, targetElement?.GetType());
    }

    public enum FlowDirection { MatchParent, LeftToRight, RightToLeft }

    public enum DependencyFetchTarget { GlobalInstance, NewInstance }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType) { Implementor = implementorType; }
        internal Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly object gate = new object();
        static readonly List<Type> implementors = new List<Type>();
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        public static T Get<T>(DependencyFetchTarget fetchTarget = DependencyFetchTarget.GlobalInstance) where T : class
        {
            lock (gate)
            {
                Scan();
                if (fetchTarget == DependencyFetchTarget.GlobalInstance && instances.TryGetValue(typeof(T), out var existing))
                    return (T)existing;
                var type = implementors.LastOrDefault(t => typeof(T).IsAssignableFrom(t));
                if (type == null) return null;
                var instance = (T)Activator.CreateInstance(type, nonPublic: true);
                if (fetchTarget == DependencyFetchTarget.GlobalInstance) instances[typeof(T)] = instance;
                return instance;
            }
        }

        public static void Register<T>() where T : class => Register<T, T>();

        public static void Register<T, TImpl>() where T : class where TImpl : class, T
        {
            lock (gate)
            {
                implementors.Add(typeof(TImpl));
                instances.Remove(typeof(T));
            }
        }

        public static void RegisterSingleton<T>(T instance) where T : class
        {
            lock (gate) instances[typeof(T)] = instance;
        }

        static void Scan()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!scanned.Add(assembly) || assembly.IsDynamic) continue;
                foreach (var attr in assembly.GetCustomAttributes<DependencyAttribute>())
                    implementors.Add(attr.Implementor);
            }
        }

        // The platform's reset between runs of the app in one process (tests).
        internal static void Reset()
        {
            lock (gate) instances.Clear();
        }
    }

    public static class MessagingCenter
    {
        sealed class Subscription
        {
            public WeakReference Subscriber;
            public object Source;
            public Delegate Callback;
        }

        static readonly Dictionary<(string, Type, Type), List<Subscription>> subscriptions = new Dictionary<(string, Type, Type), List<Subscription>>();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class
            => Deliver((message, typeof(TSender), typeof(TArgs)), sender, s => ((Action<TSender, TArgs>)s)(sender, args));

        public static void Send<TSender>(TSender sender, string message) where TSender : class
            => Deliver((message, typeof(TSender), null), sender, s => ((Action<TSender>)s)(sender));

        /// <summary>
        /// The callbacks run from a copy taken before delivery starts, so in this stub a
        /// subscription that an earlier callback removes during the same Send is still called;
        /// Xamarin.Forms checks that each subscription is still listed before calling it.
        /// </summary>
        static void Deliver((string, Type, Type) key, object sender, Action<Delegate> invoke)
        {
            List<Subscription> list;
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(key, out list)) return;
                list.RemoveAll(s => !s.Subscriber.IsAlive);
                list = list.ToList();
            }
            foreach (var sub in list)
            {
                if (sub.Source != null && !ReferenceEquals(sub.Source, sender)) continue;
                invoke(sub.Callback);
            }
        }

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
            => Add((message, typeof(TSender), typeof(TArgs)), subscriber, callback, source);

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
            => Add((message, typeof(TSender), null), subscriber, callback, source);

        /// <summary>
        /// This stub checks only the subscriber for null; Xamarin.Forms also throws
        /// ArgumentNullException for a null callback.
        /// </summary>
        static void Add((string, Type, Type) key, object subscriber, Delegate callback, object source)
        {
            if (subscriber == null) throw new ArgumentNullException(nameof(subscriber));
            lock (subscriptions)
            {
                if (!subscriptions.TryGetValue(key, out var list)) subscriptions[key] = list = new List<Subscription>();
                list.Add(new Subscription { Subscriber = new WeakReference(subscriber), Source = source, Callback = callback });
            }
        }

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class
            => Remove((message, typeof(TSender), typeof(TArgs)), subscriber);

        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class
            => Remove((message, typeof(TSender), null), subscriber);

        static void Remove((string, Type, Type) key, object subscriber)
        {
            lock (subscriptions)
                if (subscriptions.TryGetValue(key, out var list))
                    list.RemoveAll(s => !s.Subscriber.IsAlive || ReferenceEquals(s.Subscriber.Target, subscriber));
        }

        internal static void Reset()
        {
            lock (subscriptions) subscriptions.Clear();
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> execute;
        readonly Func<object, bool> canExecute;

        public Command(Action<object> execute) { this.execute = execute ?? throw new ArgumentNullException(nameof(execute)); }
        public Command(Action execute) : this(o => execute()) { if (execute == null) throw new ArgumentNullException(nameof(execute)); }
        /// <summary>
        /// In this stub a null canExecute is accepted and makes the command always executable;
        /// Xamarin.Forms throws ArgumentNullException for it.
        /// </summary>
        public Command(Action<object> execute, Func<object, bool> canExecute) : this(execute) { this.canExecute = canExecute; }
        public Command(Action execute, Func<bool> canExecute) : this(execute) { if (canExecute != null) this.canExecute = o => canExecute(); }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);
        public void Execute(object parameter) => execute(parameter);
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class Command<T> : Command
    {
        public Command(Action<T> execute) : base(o => execute(Cast(o))) { }
        public Command(Action<T> execute, Func<T, bool> canExecute) : base(o => execute(Cast(o)), o => canExecute(Cast(o))) { }

        /// <summary>
        /// In this stub null becomes default(T) and a parameter of another type is converted with
        /// TypeConversion; Xamarin.Forms converts nothing, and a parameter that is not a T (or null
        /// for a non-nullable value type) makes CanExecute return false and Execute do nothing.
        /// </summary>
        static T Cast(object o)
        {
            if (o == null) return default;
            if (o is T t) return t;
            TypeConversion.TryConvert(o, typeof(T), out var converted);
            return (T)converted;
        }
    }
}

namespace Xamarin.Forms.Internals
{
    // The device's one main (UI) thread: a queue with a SynchronizationContext, so `await` in page code
    // resumes there. The platform (device or test) runs it, and can run it until the app is idle.
    public static class MainLoop
    {
        sealed class LoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread) { d(state); return; }
                var done = new ManualResetEventSlim();
                Exception error = null;
                MainLoop.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        sealed class Timer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>(new ConcurrentQueue<Action>());
        static readonly List<Timer> timers = new List<Timer>();
        static readonly LoopContext context = new LoopContext();
        static int mainThreadId = -1;
        static int requestsInFlight;
        static bool listening;
        static DelayWatch delays;

        // How long the loop waits on a Task.Delay begun on the main thread (a phone's clock keeps running while the
        // app waits on one, e.g. a search throttled as you type); longer delays are timeouts, not waits for the user.
        public static TimeSpan LongestDelayWaited { get; set; } = TimeSpan.FromSeconds(2);

        public static SynchronizationContext Context => context;

        // How long the queue must stay empty, with no web request in flight, to call the app idle.
        public static TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMilliseconds(60);

        // Unhandled exceptions of work run on the main thread (a phone would crash).
        public static event Action<Exception> UnhandledException;

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == mainThreadId;

        public static void Post(Action action) => queue.Add(action);

        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (timers) timers.Add(new Timer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback });
        }

        // Makes the calling thread the main thread and installs the loop's SynchronizationContext on it.
        public static void Attach()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(context);
            ListenToWebRequests();
            delays ??= new DelayWatch();
        }

        // Runs queued work on the calling (main) thread until the app is idle or the timeout passes.
        public static bool RunUntilIdle(TimeSpan timeout)
        {
            if (!IsMainThread) Attach();
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var deadline = DateTime.UtcNow + timeout;
                var quietSince = DateTime.UtcNow;
                while (DateTime.UtcNow < deadline)
                {
                    RunDueTimers();
                    if (queue.TryTake(out var action, 5))
                    {
                        Run(action);
                        quietSince = DateTime.UtcNow;
                        continue;
                    }
                    if (Volatile.Read(ref requestsInFlight) > 0 || ThreadPool.PendingWorkItemCount > 0 || delays.Waiting())
                    {
                        quietSince = DateTime.UtcNow;
                        continue;
                    }
                    if (DateTime.UtcNow - quietSince >= QuietPeriod)
                        return true;
                }
                return false;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        // Runs the loop until the condition holds (checked between work items) or the timeout passes.
        public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            if (!IsMainThread) Attach();
            var deadline = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow >= deadline) return false;
                RunDueTimers();
                if (queue.TryTake(out var action, 10)) Run(action);
            }
            return true;
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                if (UnhandledException == null) throw;
                UnhandledException(e);
            }
        }

        static void RunDueTimers()
        {
            List<Timer> due;
            var now = DateTime.UtcNow;
            lock (timers) due = timers.Where(t => t.Due <= now).ToList();
            foreach (var timer in due)
            {
                bool again = false;
                try { again = timer.Callback(); }
                catch (Exception e) { if (UnhandledException == null) throw; UnhandledException(e); }
                lock (timers)
                {
                    if (again) timer.Due = DateTime.UtcNow + timer.Interval;
                    else timers.Remove(timer);
                }
            }
        }

        // Drops queued work and timers (the platform's reset between runs of the app in one process).
        public static void Reset()
        {
            while (queue.TryTake(out _)) { }
            lock (timers) timers.Clear();
            DependencyService.Reset();
            MessagingCenter.Reset();
        }

        static void ListenToWebRequests()
        {
            if (listening) return;
            listening = true;
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(listener =>
            {
                if (listener.Name != "HttpHandlerDiagnosticListener") return;
                listener.Subscribe(new Observer<KeyValuePair<string, object>>(e =>
                {
                    if (e.Key == "System.Net.Http.HttpRequestOut.Start") Interlocked.Increment(ref requestsInFlight);
                    else if (e.Key == "System.Net.Http.HttpRequestOut.Stop") Interlocked.Decrement(ref requestsInFlight);
                }), name => name.StartsWith("System.Net.Http.HttpRequestOut", StringComparison.Ordinal));
            }));
        }

        // The main thread's pending Task.Delays, from the runtime's task events: begun (on the main thread), then
        // over when cancelled or when the task notifies its continuations.
        sealed class DelayWatch : EventListener
        {
            readonly ConcurrentDictionary<int, DateTime> pending = new ConcurrentDictionary<int, DateTime>();
            readonly ConcurrentDictionary<int, bool> runs = new ConcurrentDictionary<int, bool>(); // Task.Run work begun on the main thread, until it ends

            public bool Waiting()
            {
                foreach (var delay in pending)
                    if (DateTime.UtcNow - delay.Value >= LongestDelayWaited) pending.TryRemove(delay.Key, out _);
                return !pending.IsEmpty || !runs.IsEmpty;
            }

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Threading.Tasks.TplEventSource")
                    EnableEvents(source, EventLevel.Informational, (EventKeywords)0x28); // AsyncCausalityOperation | AsyncCausalitySynchronousWork
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                if (e.Payload == null || e.Payload.Count == 0 || !(e.Payload[0] is int task)) return;
                if (e.EventName == "TraceOperationBegin" && IsMainThread && e.Payload[1] as string == "Task.Delay") pending[task] = DateTime.UtcNow;
                else if (e.EventName == "TraceOperationEnd" || e.EventName == "TraceSynchronousWorkBegin") pending.TryRemove(task, out _);
                if (e.EventName == "TraceOperationBegin" && IsMainThread && e.Payload[1] is string name && name.StartsWith("Task: ", StringComparison.Ordinal)) runs[task] = true;
                else if (e.EventName == "TraceOperationEnd") runs.TryRemove(task, out _);
            }
        }

        sealed class Observer<T> : IObserver<T>
        {
            readonly Action<T> next;
            public Observer(Action<T> next) { this.next = next; }
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            public void OnNext(T value) => next(value);
        }
    }
}
