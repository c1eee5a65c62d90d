/*
 * Hosts the Xamarin.Forms app as the single launcher activity, starting under a splash theme and
 * switching to the main theme in OnCreate. It initializes image caching, Forms, Essentials and
 * crash reporting in a fixed order, then forwards permission results, activity results and new
 * intents to the libraries that need them. The hardware back button and the toolbar home button
 * both give the top page of the navigation stack the first chance to handle navigation when it is
 * a BackButtonOverride with a CustomBackButtonAction.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.Widget;
using FFImageLoading.Forms.Platform;
using PrileLix.CustomControls;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Linq;

namespace PrileLix.Droid
{
    [Activity(Label = "QuateVik", Icon = "@mipmap/launcher_foreground", Theme = "@style/SplashScreen", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        App app;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The cached image renderer is set up before Forms loads the app, so image views
            // created during LoadApplication can use it.
            CachedImageRenderer.Init(true);
            CachedImageRenderer.InitImageViewHandler();
            // Replaces the splash theme from the Activity attribute before base.OnCreate inflates
            // views; TabLayoutResource and ToolbarResource must also be set before base.OnCreate.
            SetTheme(Resource.Style.MainTheme);


            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            Xamarin.Forms.Platform.Android.FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            base.OnCreate(savedInstanceState);

            Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            Window.SetStatusBarColor(Android.Graphics.Color.Black);

            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            app = new App();
            LoadApplication(app);

            Raygun4Xamarin.Forms.Android.RaygunPlatform.Configure(this);

            // The toolbar view may be absent, so the support action bar is set only when it is
            // found.
            var toolbar = FindViewById(Resource.Id.toolbar) as AndroidX.AppCompat.Widget.Toolbar;
            if (toolbar != null)
            {
                SetSupportActionBar(toolbar);
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            Shiny.AndroidExtensions.ShinyOnRequestPermissionsResult(this, requestCode, permissions, grantResults);
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Passes the result to ADAL so an interactive sign-in that launched another activity
            // can complete.
            AuthenticationAgentContinuationHelper.SetAuthenticationAgentContinuationEventArgs(requestCode, resultCode, data);
            Shiny.AndroidExtensions.ShinyOnActivityResult(this, requestCode, resultCode, data);
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            base.OnNewIntent(intent);
            Shiny.AndroidExtensions.ShinyOnNewIntent(this, intent);
        }

        public override void OnBackPressed()
        {
            // LastOrDefault gives the page on top of the navigation stack, or null when the stack
            // is empty, which falls through to the default back behaviour.
            var currentPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();
           
            BackButtonOverride backButtonOverridePage = currentPage as BackButtonOverride;

            if (backButtonOverridePage != null)
            {
                if (backButtonOverridePage != null && backButtonOverridePage.CustomBackButtonAction != null)
                {
                    backButtonOverridePage?.CustomBackButtonAction();
                }
                else
                {
                    base.OnBackPressed();
                }
            }
            else
            {
                base.OnBackPressed();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                var currentPage = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault();

                BackButtonOverride backButtonOverridePage = currentPage as BackButtonOverride;

                // Returning false after the custom action skips base handling, so the default up
                // navigation does not run.
                if (backButtonOverridePage != null && backButtonOverridePage != null && backButtonOverridePage.CustomBackButtonAction != null)
                {
                    backButtonOverridePage?.CustomBackButtonAction();

                    return false;
                }

                return base.OnOptionsItemSelected(item);
            }

            return base.OnOptionsItemSelected(item);
        }
    }
}
