// Stand-in for Plugin.CurrentActivity: the app's current Android activity, which the head's application
// keeps up to date from its activity lifecycle callbacks.
using System;

namespace Plugin.CurrentActivity
{
    public interface ICurrentActivity
    {
        global::Android.App.Activity Activity { get; set; }
    }

    public static class CrossCurrentActivity
    {
        static CurrentActivityImplementation current = new CurrentActivityImplementation();

        public static ICurrentActivity Current => current;

        internal static void Reset() => current = new CurrentActivityImplementation();

        sealed class CurrentActivityImplementation : ICurrentActivity
        {
            WeakReference<global::Android.App.Activity> activity;

            public global::Android.App.Activity Activity
            {
                get => activity != null && activity.TryGetTarget(out var a) ? a : null;
                set => activity = value == null ? null : new WeakReference<global::Android.App.Activity>(value);
            }
        }
    }
}
