/*
 * App-wide static settings. The API base URL comes from an environment variable, with a local
 * fallback, and other URLs are derived from it. The class also holds fixed constants and dialog
 * strings. Typed get/set pairs read and write Xamarin.Essentials Preferences, so their values
 * persist across app restarts. The selected job number is also cached in a static field; it holds
 * the default job until PopulateSelectedJobNumber loads the persisted value. Object values are
 * stored as JSON strings through one shared helper pair.
 */
using Newtonsoft.Json;
using PrileLix.Forms;
using PrileLix.Model;
using PrileLix.Punchlist;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;

namespace PrileLix
{
    public static class Settings
    {
        //the web api of this machine, always ending in "/"
        public static readonly string API_URL = ReadApiUrl();
        /// <summary>
        /// Static initializers run in textual order, so API_URL must be declared above these
        /// fields. If it came later, they would see null and become bare relative paths such as
        /// "blobs/".
        /// </summary>
        public static readonly string BLOB_URL = API_URL + "blobs/";

        public static readonly string DEFAULT_PROJECT_PHOTO_URL = API_URL + "buckets/project-photos/";
        public static readonly string DEFAULT_DAILY_JOB_LOG_PHOTO_URL = API_URL + "buckets/daily-job-log-photos/";
        public static readonly string DEFAULT_PUNCHLIST_PHOTO_URL = API_URL + "buckets/punchlist-photos/";

        /// <summary>
        /// These mutable URLs start from the fixed DEFAULT_ values and can be reassigned at
        /// runtime, while the DEFAULT_ values never change.
        /// </summary>
        public static string PROJECT_PHOTO_URL = DEFAULT_PROJECT_PHOTO_URL;
        public static string DAILY_JOB_LOG_PHOTO_URL = DEFAULT_DAILY_JOB_LOG_PHOTO_URL;
        public static string PUNCHLIST_PHOTO_URL = DEFAULT_PUNCHLIST_PHOTO_URL;

        public const string APP_VERSION = "1.0";
        public const string PACKAGE_NAME = "com.prilelix.fieldapp";
        public const string SQLITE_FILE_NAME = "PrileLix.db3";
        public const string MEDIA_PLUGIN_PHOTOS_FOLDER_NAME = "MediaPluginPhotos";
        public const string IT_SUPPORT_EMAIL_ADDRESS = "it.support@corp.example";
        public const string IT_SUPPORT_EMAIL_SUBJECT = "PrileLix App - Synchronization Errors";
        public const string RAYGUN_API_KEY = "prilelix-raygun-api-key";
        public const int REQUEST_TIMEOUT_DELAY_MILLISECONDS = 300000; //5 minutes

        public static string GenericErrorTitle = "Error";
        public static string GenericSuccessTitle = "Success";
        public static string GenericCancel = "OK";

        public static string GenericDialogTitle = "Confirm";
        public static string GenericDialogAccept = "Yes";
        public static string GenericDialogCancel = "No";

        /// <summary>
        /// This field starts as the default job during type initialization; the persisted choice
        /// replaces it only when PopulateSelectedJobNumber runs.
        /// </summary>
        private static string SelectedJobNumber = CJob.GetDefaultJob().JobNumber;

        private static string ReadApiUrl()
        {
            // The environment variable is read once, during static initialization; a blank or
            // whitespace value falls back to the loopback address.
            string Url = Environment.GetEnvironmentVariable("PRILELIX_API_URL");
            if (String.IsNullOrWhiteSpace(Url))
            {
                Url = "http://127.0.0.1:5080/";
            }

            return Url.Trim().TrimEnd('/') + "/";
        }

        #region Selected Job
        public static string GetSelectedJobNumber()
        {
            return SelectedJobNumber;
        }

        public static void SetSelectedJobNumber(string JobNumber)
        {
            // The setter updates both the cached field and Preferences, so later reads and the
            // next launch agree.
            SelectedJobNumber = JobNumber;
            Preferences.Set("SELECTED_JOB_NUMBER", JobNumber);
        }

        public static void PopulateSelectedJobNumber()
        {
            SelectedJobNumber = Preferences.Get("SELECTED_JOB_NUMBER", CJob.GetDefaultJob().JobNumber);
        }
        #endregion

        #region Root Directory
        public static string GetRootDirectoryFolderName()
        {
            // "Northwind" is returned while no folder name has been stored.
            return Preferences.Get("ROOT_DIRECTORY_FOLDER_NAME", "Northwind");
        }

        public static void SetRootDirectoryFolderName(string FolderName)
        {
            Preferences.Set("ROOT_DIRECTORY_FOLDER_NAME", FolderName);
        }
        #endregion

        #region Objects
        //Objects are kept as JSON; a null one is removed
        private static T GetJsonObject<T>(string Key, T DefaultValue)
        {
            // An empty stored string is treated the same as a missing key and yields DefaultValue.
            // Invalid JSON makes DeserializeObject throw to the caller.
            string JsonString = Preferences.Get(Key, "");
            if (JsonString.Length > 0)
            {
                return JsonConvert.DeserializeObject<T>(JsonString);
            }
            else
            {
                return DefaultValue;
            }
        }

        private static void SetJsonObject(string Key, object Value)
        {
            if (Value == null)
            {
                // Removing the key means the next read returns the default, for example null for
                // the unsaved form.
                Preferences.Remove(Key);
            }
            else
            {
                Preferences.Set(Key, JsonConvert.SerializeObject(Value));
            }
        }
        #endregion

        #region Unsaved Records
        public static CForm GetUnsavedForm()
        {
            return GetJsonObject<CForm>("UNSAVED_FORM", null);
        }

        public static void SetUnsavedForm(CForm UnsavedForm)
        {
            SetJsonObject("UNSAVED_FORM", UnsavedForm);
        }

        public static CDeficiency GetUnsavedDeficiency()
        {
            return GetJsonObject<CDeficiency>("UNSAVED_DEFICIENCY", null);
        }

        public static void SetUnsavedDeficiency(CDeficiency UnsavedDeficiency)
        {
            SetJsonObject("UNSAVED_DEFICIENCY", UnsavedDeficiency);
        }
        #endregion

        #region Punchlist Projects
        public static List<CProject> GetSelectedPunchlistProjects()
        {
            // A new empty list is returned when nothing is stored, and storing null removes the
            // key.
            return GetJsonObject<List<CProject>>("SELECTED_PUNCHLIST_PROJECTS", new List<CProject>());
        }

        public static void SetSelectedPunchlistProjects(List<CProject> SelectedProjects)
        {
            SetJsonObject("SELECTED_PUNCHLIST_PROJECTS", SelectedProjects);
        }
        #endregion

        #region Photos Cached
        public static bool GetAreExpensePhotosCached()
        {
            // All the photo-cached flags default to true until they are written.
            return Preferences.Get("ARE_EXPENSE_PHOTOS_CACHED", true);
        }

        public static void SetAreExpensePhotosCached(bool Value)
        {
            Preferences.Set("ARE_EXPENSE_PHOTOS_CACHED", Value);
        }

        public static bool GetAreProjectPhotosCached()
        {
            return Preferences.Get("ARE_PROJECT_PHOTOS_CACHED", true);
        }

        public static void SetAreProjectPhotosCached(bool Value)
        {
            Preferences.Set("ARE_PROJECT_PHOTOS_CACHED", Value);
        }

        public static bool GetArePunchlistPhotosCached()
        {
            return Preferences.Get("ARE_PUNCHLIST_PHOTOS_CACHED", true);
        }

        public static void SetArePunchlistPhotosCached(bool Value)
        {
            Preferences.Set("ARE_PUNCHLIST_PHOTOS_CACHED", Value);
        }

        public static bool GetArePurchaseOrderPhotosCached()
        {
            return Preferences.Get("ARE_PURCHASE_ORDER_PHOTOS_CACHED", true);
        }

        public static void SetArePurchaseOrderPhotosCached(bool Value)
        {
            Preferences.Set("ARE_PURCHASE_ORDER_PHOTOS_CACHED", Value);
        }

        public static bool GetAreVPOPhotosCached()
        {
            return Preferences.Get("ARE_VPO_PHOTOS_CACHED", true);
        }

        public static void SetAreVPOPhotosCached(bool Value)
        {
            Preferences.Set("ARE_VPO_PHOTOS_CACHED", Value);
        }
        #endregion

        #region Synchronization
        public static bool GetSyncOnAppLaunch()
        {
            // This flag defaults to false, while SynchronizeOnSchedule defaults to true.
            return Preferences.Get("SYNC_ON_APP_LAUNCH", false);
        }

        public static void SetSyncOnAppLaunch(bool Value)
        {
            Preferences.Set("SYNC_ON_APP_LAUNCH", Value);
        }

        public static bool GetSyncNewProjectPhotos()
        {
            return Preferences.Get("SYNC_NEW_PROJECT_PHOTOS", false);
        }

        public static void SetSyncNewProjectPhotos(bool Value)
        {
            Preferences.Set("SYNC_NEW_PROJECT_PHOTOS", Value);
        }

        public static bool IsSyncPageBusy()
        {
            // The busy flag lives in Preferences, so a value left true stays true after a restart
            // until it is set to false.
            return Preferences.Get("IS_SYNC_PAGE_BUSY", false);
        }

        public static void SetIsSyncPageBusy(bool Value)
        {
            Preferences.Set("IS_SYNC_PAGE_BUSY", Value);
        }

        public static bool SynchronizeOnSchedule()
        {
            return Preferences.Get("SYNCHRONIZE_ON_SCHEDULE", true);
        }

        public static void SetSynchronizeOnSchedule(bool Value)
        {
            Preferences.Set("SYNCHRONIZE_ON_SCHEDULE", Value);
        }
        #endregion

        #region Misc
        public static int GetLastProjectPhotoCategory()
        {
            // This returns 0 while no category has been stored.
            return Preferences.Get("LAST_PROJECT_PHOTO_CATEGORY", 0);
        }

        public static void SetLastProjectPhotoCategory(int Category)
        {
            Preferences.Set("LAST_PROJECT_PHOTO_CATEGORY", Category);
        }

        public static bool FormsSingleColumnView()
        {
            return Preferences.Get("FORMS_SINGLE_COLUMN_VIEW", false);
        }
        #endregion
    }
}
