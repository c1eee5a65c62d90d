// Stand-in for Android.App as the head calls it: Application (with activity lifecycle callbacks), Activity
// (its lifecycle driven by the phone as Android drives it, activities for result, back), the [Application]
// and [Activity] attributes and the Result codes.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : ContextWrapper
    {
        readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application() { StandInPhone.Attach(this); }

        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { StandInPhone.Attach(this); }

        // The application's context (the running Application object).
        public static Context Context => StandInPhone.App;

        public override Context ApplicationContext => this;

        public virtual void OnCreate() { }

        public virtual void OnTerminate() { }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks) callbacks.Add(callback);
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks) callbacks.Remove(callback);
        }

        void Dispatch(Action<IActivityLifecycleCallbacks> call)
        {
            IActivityLifecycleCallbacks[] list;
            lock (callbacks) list = callbacks.ToArray();
            foreach (var callback in list) call(callback);
        }

        internal void DispatchActivityCreated(Activity activity, Bundle savedInstanceState) => Dispatch(c => c.OnActivityCreated(activity, savedInstanceState));
        internal void DispatchActivityStarted(Activity activity) => Dispatch(c => c.OnActivityStarted(activity));
        internal void DispatchActivityResumed(Activity activity) => Dispatch(c => c.OnActivityResumed(activity));
        internal void DispatchActivityPaused(Activity activity) => Dispatch(c => c.OnActivityPaused(activity));
        internal void DispatchActivityStopped(Activity activity) => Dispatch(c => c.OnActivityStopped(activity));
        internal void DispatchActivitySaveInstanceState(Activity activity, Bundle outState) => Dispatch(c => c.OnActivitySaveInstanceState(activity, outState));
        internal void DispatchActivityDestroyed(Activity activity) => Dispatch(c => c.OnActivityDestroyed(activity));

        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }
    }

    public class Activity : ContextWrapper
    {
        // Where the activity is in its lifecycle.
        internal enum LifeState { Initialized, Created, Started, Resumed, Paused, Stopped, Destroyed }

        readonly Dictionary<int, View> views = new Dictionary<int, View>();
        bool calledSuper;
        bool coveredForResult;

        public Activity() { }

        protected Activity(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        internal LifeState State { get; private set; } = LifeState.Initialized;

        public Application Application { get; internal set; }

        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        // The theme the activity runs with (a style resource id).
        internal int ThemeResId { get; private set; }

        public virtual void SetTheme(int resid) => ThemeResId = resid;

        // The view with this id in the activity's window, or null.
        public View FindViewById(int id) => views.TryGetValue(id, out var view) ? view : null;

        // Puts a view into the activity's window (what inflating a layout into it does).
        internal void AddView(View view) => views[view.Id] = view;

        // ---- lifecycle, overridden by the head; each base call reports to the application's callbacks ----

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
            calledSuper = true;
            Application?.DispatchActivityCreated(this, savedInstanceState);
        }

        protected virtual void OnStart()
        {
            calledSuper = true;
            Application?.DispatchActivityStarted(this);
        }

        protected virtual void OnRestart() => calledSuper = true;

        protected virtual void OnResume()
        {
            calledSuper = true;
            Application?.DispatchActivityResumed(this);
        }

        protected virtual void OnPause()
        {
            calledSuper = true;
            Application?.DispatchActivityPaused(this);
        }

        protected virtual void OnStop()
        {
            calledSuper = true;
            Application?.DispatchActivityStopped(this);
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
            Application?.DispatchActivitySaveInstanceState(this, outState);
        }

        protected virtual void OnDestroy()
        {
            calledSuper = true;
            Application?.DispatchActivityDestroyed(this);
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }

        protected virtual void OnNewIntent(Intent intent) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        // Back with nothing left to go back to in the activity: the phone moves the app to the background.
        public virtual void OnBackPressed() => MoveTaskToBack(true);

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual bool MoveTaskToBack(bool nonRoot)
        {
            if (State == LifeState.Resumed) PerformPause();
            if (State == LifeState.Paused) PerformStop();
            return true;
        }

        // Starts an activity of another app (or the system) whose answer comes back through OnActivityResult.
        // That activity covers this one, which pauses and stops until the answer comes.
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            var handler = StandInPhone.ActivityForResultHandler;
            if (handler == null) throw new ActivityNotFoundException("No Activity found to handle " + intent);
            if (StandInPhone.OtherActivitiesCoverApp && State == LifeState.Resumed)
            {
                Cover();
                coveredForResult = true;
            }
            handler(this, intent, requestCode);
        }

        // ---- driven by the phone (StandInPhone, the device, tests) ----

        void Perform(string name, Action call)
        {
            calledSuper = false;
            call();
            if (!calledSuper) throw new Android.Util.SuperNotCalledException($"Activity {GetType().FullName} did not call through to super.{name}()");
        }

        internal void PerformCreate(Bundle savedInstanceState)
        {
            Perform("onCreate", () => OnCreate(savedInstanceState));
            State = LifeState.Created;
        }

        internal void PerformStart()
        {
            Perform("onStart", OnStart);
            State = LifeState.Started;
        }

        internal void PerformRestart()
        {
            Perform("onRestart", OnRestart);
        }

        internal void PerformResume()
        {
            Perform("onResume", OnResume);
            State = LifeState.Resumed;
        }

        internal void PerformPause()
        {
            Perform("onPause", OnPause);
            State = LifeState.Paused;
        }

        internal void PerformStop()
        {
            Perform("onStop", OnStop);
            State = LifeState.Stopped;
            OnSaveInstanceState(new Bundle());
        }

        internal void PerformDestroy()
        {
            Perform("onDestroy", OnDestroy);
            State = LifeState.Destroyed;
        }

        // Another activity comes on top of this one (pause, stop)...
        internal void Cover()
        {
            if (State == LifeState.Resumed) PerformPause();
            if (State == LifeState.Paused) PerformStop();
        }

        // ...and goes away again (restart, start, resume).
        internal void Uncover()
        {
            RestartIfStopped();
            if (State == LifeState.Started || State == LifeState.Paused) PerformResume();
        }

        void RestartIfStopped()
        {
            if (State == LifeState.Stopped)
            {
                PerformRestart();
                PerformStart();
            }
        }

        // The answer of an activity started for result: Android restarts this activity, delivers the
        // answer, then resumes it.
        internal void SendActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (coveredForResult) RestartIfStopped();
            coveredForResult = false;
            OnActivityResult(requestCode, resultCode, data);
            if (State == LifeState.Started || State == LifeState.Paused) PerformResume();
        }

        // A new intent for this (single-top) activity: it pauses, gets the intent, resumes.
        internal void SendNewIntent(Intent intent)
        {
            bool wasResumed = State == LifeState.Resumed;
            if (wasResumed) PerformPause();
            OnNewIntent(intent);
            if (wasResumed) PerformResume();
        }
    }
}
