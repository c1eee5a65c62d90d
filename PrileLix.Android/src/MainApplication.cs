/*
 * Custom Android application that initializes Shiny and Essentials at process start and registers
 * itself for activity lifecycle callbacks. The created, started and resumed callbacks record the
 * activity in CrossCurrentActivity, which Authenticator_Droid reads to build ADAL parameters; the
 * other callbacks do nothing.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Plugin.CurrentActivity;
using Raygun4Xamarin.Forms.Android;
using Shiny;
using System;
using AndroidX;

namespace PrileLix.Droid
{
    [Application]
    public class MainApplication : Application, Application.IActivityLifecycleCallbacks
    {
        /// <summary>
        /// The Xamarin.Android runtime requires this handle constructor to create the managed
        /// object for the Java application instance.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership transer) : base(handle, transer)
        {

        }

        
        public override void OnCreate()
        {
            // Shiny starts from the Startup class before base.OnCreate runs.
            this.ShinyOnCreate(new Startup());
            Xamarin.Essentials.Platform.Init(this);
            base.OnCreate();

            RegisterActivityLifecycleCallbacks(this);
        }

        public override void OnTerminate()
        {
            base.OnTerminate();
            UnregisterActivityLifecycleCallbacks(this);
        }


        public void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityDestroyed(Activity activity)
        {
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityResumed(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState)
        {
        }

        public void OnActivityStarted(Activity activity)
        {
            CrossCurrentActivity.Current.Activity = activity;
        }

        public void OnActivityStopped(Activity activity)
        {
        }
    }
}
