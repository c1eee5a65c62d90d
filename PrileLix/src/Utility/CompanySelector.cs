/*
 * Stores the companies the signed-in user can work for and the one chosen as favourite, both as
 * JSON in device preferences. PopulateUserCompanies downloads the list from the web portal and
 * caches it. Choosing a favourite saves it, then copies its photo bucket paths into the app
 * settings. A missing favourite reads back as a default object with CompanyID "0", and that value
 * makes every photo URL fall back to its default, the same as ClearCache does.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Xamarin.Essentials;

namespace PrileLix.Utility
{
    public class CompanySelector
    {
        /// <summary>
        /// Built once, from Settings.API_URL as it is when the type first initialises.
        /// </summary>
        public static string WebPortalControllerURL = Settings.API_URL + "WebPortal/";

        /// <summary>
        /// "0" marks "no company selected" and is tested in PopulateFavoriteCompanySettings.
        /// </summary>
        public string CompanyID { get; set; } = "0";
        public string CompanyName { get; set; } = "";
        public string ProjectPhoto_S3_Bucket { get; set; } = "";
        public string DailyJobLogPhoto_S3_Bucket { get; set; } = "";
        public string PunchlistPhoto_S3_Bucket { get; set; } = "";
        public string Submittal_Logo_Path { get; set; } = "";

        public static async System.Threading.Tasks.Task<HttpResponseMessage> PopulateUserCompanies()
        {
            CRequestParameters RequestParameters = new CRequestParameters();
            RequestParameters.RequestURL = WebPortalControllerURL;

            try
            {
                CRequests APICall = new CRequests();
                HttpResponseMessage ResponseMessage = await APICall.GetDataFromApi(WebPortalControllerURL + "GetUserApiList");

                // A non-success response is handed back unchanged so the caller sees the server's
                // status code.
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    //there was an error of some sort - return the status code and stop
                    return ResponseMessage;
                }
                else
                {
                    //no errors, convert the data to a string, then a list, then save
                    string JsonString = await ResponseMessage.Content.ReadAsStringAsync();
                    // The body is a JSON string whose content is itself JSON, so it is
                    // deserialised twice: first to a string, then to the list.
                    List<CompanySelector> NewCompanySelectorList = JsonConvert.DeserializeObject<List<CompanySelector>>(JsonConvert.DeserializeObject<string>(JsonString));
                    SetCachedUserCompanies(NewCompanySelectorList);
                }
            }
            catch (Exception e)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e); //do not show error to user, otherwise can get double error with failed to connect to server
                // Any exception, including a parse failure, is reported to Raygun and turned into
                // a BadRequest response instead of being thrown.
                return new HttpResponseMessage(HttpStatusCode.BadRequest);
            }

            //success    
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        public static void SetFavoriteCompany(CompanySelector FavoriteCompany)
        {
            Preferences.Set("FAVORITE_COMPANY", JsonConvert.SerializeObject(FavoriteCompany));
            // Must come after the Preferences write, because it reads the favourite back from
            // Preferences.
            PopulateFavoriteCompanySettings();
            // Changing company resets the selected job filter to "Show All".
            Settings.SetSelectedJobNumber("Show All");
        }

        public static void PopulateFavoriteCompanySettings()
        {
            CompanySelector FavoriteCompany = GetFavoriteCompany();
            if (FavoriteCompany.CompanyID != "0")
            {
                //set the photo url to the favorite company url
                Settings.DAILY_JOB_LOG_PHOTO_URL = FavoriteCompany.DailyJobLogPhoto_S3_Bucket;
                Settings.PROJECT_PHOTO_URL = FavoriteCompany.ProjectPhoto_S3_Bucket;
                Settings.PUNCHLIST_PHOTO_URL = FavoriteCompany.PunchlistPhoto_S3_Bucket;
            }
            else
            {
                //set the photo url to the default image
                Settings.DAILY_JOB_LOG_PHOTO_URL = Settings.DEFAULT_DAILY_JOB_LOG_PHOTO_URL;
                Settings.PROJECT_PHOTO_URL = Settings.DEFAULT_PROJECT_PHOTO_URL;
                Settings.PUNCHLIST_PHOTO_URL = Settings.DEFAULT_PUNCHLIST_PHOTO_URL;
            }
        }

        public static CompanySelector GetFavoriteCompany()
        {
            string JsonString = Preferences.Get("FAVORITE_COMPANY", "");
            if (JsonString.Length > 0)
            {
                // A stored but malformed JSON string makes this call throw.
                return JsonConvert.DeserializeObject<CompanySelector>(JsonString);
            }
            else
            {
                return new CompanySelector(); //return default favorite company
            }
        }

        public static void SetCachedUserCompanies(List<CompanySelector> FavoriteCompany)
        {
            Preferences.Set("CACHED_COMPANIES", JsonConvert.SerializeObject(FavoriteCompany));
        }

        public static List<CompanySelector> GetCachedUserCompanies()
        {
            string JsonString = Preferences.Get("CACHED_COMPANIES", "");
            if (JsonString.Length > 0)
            {
                return JsonConvert.DeserializeObject<List<CompanySelector>>(JsonString);
            }
            else
            {
                return new List<CompanySelector>();
            }
        }

        public static void ClearCache()
        {
            Preferences.Remove("CACHED_COMPANIES");
            Preferences.Remove("FAVORITE_COMPANY");
            Settings.DAILY_JOB_LOG_PHOTO_URL = Settings.DEFAULT_DAILY_JOB_LOG_PHOTO_URL;
            Settings.PROJECT_PHOTO_URL = Settings.DEFAULT_PROJECT_PHOTO_URL;
            Settings.PUNCHLIST_PHOTO_URL = Settings.DEFAULT_PUNCHLIST_PHOTO_URL;
        }
    }
}
