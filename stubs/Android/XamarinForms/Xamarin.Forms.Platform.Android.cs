// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init and FormsAppCompatActivity, which hosts the
// Xamarin.Forms application in the activity and turns the activity's lifecycle into the application's
// OnStart/OnSleep/OnResume, and back and up into Xamarin.Forms navigation, as Xamarin.Forms does on Android.
using System;
using System.Linq;
using System.Reflection;
using Android.OS;
using Android.Views;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            if (activity == null) throw new ArgumentNullException(nameof(activity));
            Device.RuntimePlatform = Device.Android;
            IsInitialized = true;
        }

        internal static void Reset() => IsInitialized = false;
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        enum LifecycleState { Uninitialized, OnCreate, OnStart, OnResume, OnPause, OnStop, OnRestart, OnDestroy }

        Application application;
        LifecycleState previousState = LifecycleState.Uninitialized;
        LifecycleState currentState = LifecycleState.Uninitialized;

        // Layouts of the tab bar and the navigation bar (toolbar) of Xamarin.Forms pages.
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetState(LifecycleState.OnCreate);
        }

        protected override void OnStart()
        {
            base.OnStart();
            SetState(LifecycleState.OnStart);
        }

        protected override void OnRestart()
        {
            base.OnRestart();
            SetState(LifecycleState.OnRestart);
        }

        protected override void OnResume()
        {
            base.OnResume();
            SetState(LifecycleState.OnResume);
            // The pages are laid out and shown once the window is attached, after the first resume.
            if (application != null && !application.IsShown) application.SendShown();
            else FragmentPage?.SendAppearing(); // the page's fragment resumes after the activity
        }

        protected override void OnPause()
        {
            FragmentPage?.SendDisappearing(); // the page's fragment pauses with the activity
            base.OnPause();
            SetState(LifecycleState.OnPause);
        }

        protected override void OnStop()
        {
            base.OnStop();
            SetState(LifecycleState.OnStop);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SetState(LifecycleState.OnDestroy);
        }

        void SetState(LifecycleState state)
        {
            previousState = currentState;
            currentState = state;
            if (application == null) return;
            if (previousState == LifecycleState.OnCreate && currentState == LifecycleState.OnStart)
                application.SendStart();
            else if (previousState == LifecycleState.OnRestart && currentState == LifecycleState.OnStart)
                application.SendResume();
            else if (previousState == LifecycleState.OnPause && currentState == LifecycleState.OnStop)
                application.SendSleep();
        }

        // Hosts the application in this activity: its main page is what the activity shows.
        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized) throw new InvalidOperationException("You MUST call Xamarin.Forms.Init(); prior to using it.");
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.Current = application;
            InflateToolbar();
        }

        // A NavigationPage's bar is the ToolbarResource layout inflated into the window; its view id is the
        // head's Resource.Id.toolbar (the id the layout gives it).
        void InflateToolbar()
        {
            if (ToolbarResource == 0) return;
            var idType = GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == "Id" && t.DeclaringType?.Name == "Resource");
            var field = idType?.GetField("toolbar", BindingFlags.Public | BindingFlags.Static);
            if (field == null) return;
            AddView(new global::AndroidX.AppCompat.Widget.Toolbar { Id = (int)field.GetValue(null) });
        }

        // As Xamarin.Forms' FragmentContainer: the current page of the main NavigationPage lives in a fragment, which
        // pauses and resumes with the activity (the page disappears and appears again: home button, camera, sign-in).
        Page FragmentPage => application != null && application.IsShown ? (application.MainPage as IPageContainer<Page>)?.CurrentPage : null;

        Page TopPage => application?.MainPage == null ? null : application.MainPage.Navigation.ModalStack.LastOrDefault() ?? application.MainPage;

        // Back goes to the top page (modal first): a NavigationPage pops; else the activity moves the app to the background.
        public override void OnBackPressed()
        {
            var top = TopPage;
            if (top != null && top.SendBackButtonPressed()) return;
            base.OnBackPressed();
        }

        // The toolbar's up button pops the shown NavigationPage.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == global::Android.Resource.Id.Home && TopPage is NavigationPage navigationPage && navigationPage.StackDepth > 1)
            {
                navigationPage.PopAsync();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }
    }
}
