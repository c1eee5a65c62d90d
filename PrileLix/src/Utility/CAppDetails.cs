/*
 * Fetches this app's minimum and latest versions from the web API for the current platform and
 * compares them with the installed version to set two static flags that any caller can read.
 * PopulateIsAppOutdated calls GetAppVersions, parses the three version strings with System.Version
 * and then writes IsAppOutdated and IsAppUnsupported. Both flags stay false until
 * PopulateIsAppOutdated completes, so it must be awaited before they are read.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrileLix.Utility
{
    public class CAppDetails
    {
        //---------------------------------------------------------------------------------------
        // static properties
        //---------------------------------------------------------------------------------------
        public static bool IsAppOutdated { get; set; } = false;
        public static bool IsAppUnsupported { get; set; } = false;

        // controller
        public static string AppDetailsControllerURL = Settings.API_URL + "AppDetails/";

        //---------------------------------------------------------------------------------------
        // public variables
        //---------------------------------------------------------------------------------------
        public string MinimumVersion = "0.0";
        public string LatestVersion = "0.0";

        //---------------------------------------------------------------------------------------
        // GetAppVersions
        //---------------------------------------------------------------------------------------
        public static async Task<CAppDetails> GetAppVersions()
        {
            HttpResponseMessage Response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            CAppDetails AppDetails = new CAppDetails();
            CRequests CRequests = new CRequests();

            // The platform name from Xamarin.Forms goes in the query string, so each platform gets
            // its own version pair.
            Response = await CRequests.GetDataFromApi(AppDetailsControllerURL + "GetAppVersions?Platform=" + Device.RuntimePlatform);
            // On any non-success status the default object is returned, with both versions "0.0",
            // which later marks the app as neither outdated nor unsupported.
            if (Response.IsSuccessStatusCode)
            {
                // The body is decoded twice: first as a JSON string, then that string's contents
                // as a CAppDetails object.
                AppDetails = JsonConvert.DeserializeObject<CAppDetails>(JsonConvert.DeserializeObject<string>(await Response.Content.ReadAsStringAsync()));
            }
            return AppDetails;
        }

        //---------------------------------------------------------------------------------------
        // PopulateIsAppOutdated
        //---------------------------------------------------------------------------------------
        public static async Task PopulateIsAppOutdated()
        {
            CAppDetails AppDetails = await GetAppVersions();

            System.Version DeviceAppVersion = new System.Version(Settings.APP_VERSION);

            // new System.Version throws on a string it cannot parse. Because the flags are only
            // assigned at the end, a throw leaves their previous values in place.
            System.Version LatestVersion = new System.Version(AppDetails.LatestVersion);
            System.Version MinimumVersion = new System.Version(AppDetails.MinimumVersion);

            // For example, latest "1.3" against installed "1.2" gives 1, so the app is marked
            // outdated. Any result other than 1 leaves IsOutDated false.
            int CompareResult = LatestVersion.CompareTo(DeviceAppVersion);
            bool IsOutDated = false;
            switch (CompareResult)
            {
                case 0: //they are the same
                    IsOutDated = false;
                    break;
                case 1: // first is greater than second
                    IsOutDated = true;
                    break;
                case -1: // second is greater than first
                    IsOutDated = false;
                    break;
            }

            // With minimum "2.0" and installed "1.9", this gives 1 and the app is marked
            // unsupported. An equal minimum is still supported.
            CompareResult = MinimumVersion.CompareTo(DeviceAppVersion);
            bool IsUnsupported = false;
            switch (CompareResult)
            {
                case 0: //they are the same
                    IsUnsupported = false;
                    break;
                case 1: // first is greater than second
                    IsUnsupported = true;
                    break;
                case -1: // second is greater than first
                    IsUnsupported = false;
                    break;
            }

            IsAppOutdated = IsOutDated;
            IsAppUnsupported = IsUnsupported;

        }
    }
}
