using PrileLix.Converters;
using Raygun4Xamarin.Forms;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using System.Linq;
using System.Net;
using PrileLix.View;
using PrileLix.DependencyServices;

namespace PrileLix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static bool IsInForeground { get; set; } //important to not show local notification

        /// <summary>
        /// Only the page on top of the navigation stack gets these lifecycle calls. Pages beneath
        /// it are not notified.
        /// </summary>
        public interface IAppStateAware
        {
            Task OnResumeApplicationAsync();
            Task OnSleepApplicationAsync();
            Task OnStartApplicationAsync();
        }

        public App()
        {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                StyleSheet stylesheet = StyleSheet.FromString("Button {height: 30;}");
                Resources.Add(stylesheet);
            }

            //Register raygun client
            RaygunClient.Init(new RaygunSettings(Settings.RAYGUN_API_KEY) //Initialization has to be run first
            {
                ApplicationVersion = VersionTracking.CurrentVersion
            });
            RaygunClient.Current.EnableCrashReporting(); //Automatic crash capture
            RaygunClient.Current.EnableRealUserMonitoring(); //Turns on performance monitoring
            
            MainPage = new NavigationPage(new MenuPage());
        }

        /// <summary>
        /// async void: the rest of startup runs only after the top page's OnStartApplicationAsync
        /// completes. An exception here is not observed by any caller.
        /// </summary>
        protected override async void OnStart()
        {
            //Code which needs to run on start goes here. Code will start running right after page is visible

            var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as IAppStateAware;
            if (page != null)
            {
                await page.OnStartApplicationAsync();
            }

            //Populate a RaygunUserInfo object
            string userEmail = CAuthentication.GetLoggedInDisplayInfo();
            // The Raygun user is set only when the display info looks like an email address.
            // Otherwise reports stay without a user.
            if (userEmail.Contains("@"))
            {
                string userFullName = CAuthentication.GetLoggedInFullName();

                RaygunClient.Current.User = new RaygunUserInfo(userEmail)
                {
                    FullName = userFullName,
                    Email = userEmail,
                    IsAnonymous = false
                };
            }

            CompanySelector.PopulateFavoriteCompanySettings(); //Used in offline only
            Settings.PopulateSelectedJobNumber();
            
            ServicePoint servicePoint = ServicePointManager.FindServicePoint(new Uri(Settings.API_URL));
            servicePoint.ConnectionLimit = 1000; // Ensure service point is not throttled by 2-socket limit
            // Connections to the API host are closed once this lease time passes, even while still
            // in use, so they get reopened periodically.
            servicePoint.ConnectionLeaseTimeout = Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS;

            //##### Delete all temporary images taken with device ####
            string imageDirectory = "";
            
            if (Device.RuntimePlatform == Device.iOS)
            {
                imageDirectory = "/" + Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME;
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                imageDirectory = "/" + Settings.MEDIA_PLUGIN_PHOTOS_FOLDER_NAME;
            }

            var fileUtility = DependencyService.Get<IFileUtility>();
            // Photos left on the device from earlier sessions are removed on every start.
            fileUtility.DeleteDirectory(fileUtility.GetExternalRootPath() + imageDirectory);
            
            VersionTracking.Track();

            Settings.SetIsSyncPageBusy(false);

            // The foreground flag is set last, so it keeps its previous value while the page hook
            // is awaited. The same applies in OnSleep and OnResume.
            App.IsInForeground = true;
        }

        protected override async void OnSleep()
        {
            //Code which will run when going from app to background and back to phones home screen

            var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as IAppStateAware;
            if (page != null)
            {
                await page.OnSleepApplicationAsync();
            }

            // Nothing in this class sets this back to true on resume.
            CDevice.IsOnAppearingAllowedToExecute = false;

            App.IsInForeground = false;
        }

        protected override async void OnResume()
        {
            //Code which will run when going from phones home screen and back to app or multitasking and back to app

            var page = Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() as IAppStateAware;
            if (page != null)
            {
                await page.OnResumeApplicationAsync();
            }

            App.IsInForeground = true;
        }
    }
}
