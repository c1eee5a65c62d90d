/*
 * Defines an expense record that is stored in a local SQLite table and exchanged with the web API,
 * along with the criteria used to search for expenses. GetExpensesList reads the local rows and
 * can add rows fetched from the server. It can also load thumbnails, and it finally copies
 * ExpenseType into the stored Type integer. UploadExpense sends one record as either a delete or a
 * save, and decides what goes in the picture field. Both methods report exceptions to Raygun
 * instead of throwing them.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PrileLix.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Raygun4Xamarin.Forms;
using Newtonsoft.Json.Linq;
using SQLite;
using System.Collections.Generic;
using System;
using System.Linq;
using static Xamarin.Forms.VisualStateManager;

namespace PrileLix.Expenses
{
    /// <summary>
    /// Rows map to the tExpenses table, and members marked Ignore are not stored as columns.
    /// </summary>
    [Table("tExpenses")]
    public class CExpense : INotifyPropertyChanged
    {
        /// <summary>
        /// SQLite assigns this local key on insert, so it is zero until then. GetExpensesList
        /// treats a criteria value above zero as a lookup by this key.
        /// </summary>
        [SQLite.PrimaryKey, AutoIncrement, SQLite.Column("_id")]
        public int SQLiteID { get; set; }
        /// <summary>
        /// This is the server-side key, and an empty value means the record has never been saved
        /// remotely. Both UploadExpense and the thumbnail loop test it by length.
        /// </summary>
        public string RowKey { get; set; } = "";
        /// <summary>
        /// This is the integer form of ExpenseType. Server JSON fills it, GetExpensesList maps it
        /// to the enum, and the enum is written back here before the list is returned.
        /// </summary>
        public int Type { get; set; }
        public string Vendor { get; set; } = "";
        public System.DateTime Date { get; set; }
        public double Amount { get; set; }
        public string Description { get; set; } = "";
        public string ImageGUID { get; set; } = "";
        public double ImageAspectRatio { get; set; }
        public bool IsDeleted { get; set; }
        public bool PassInBase64String { get; set; }
        public eExpenseType ExpenseType { get; set; }
        public string ExpenseTypeText { get; set; } = "";
        public string SearchText
        {
            get
            {
                // Joins vendor, type text, the date as yyyy-MM-dd and the amount with no
                // separators, so a substring match can hit any one of them.
                return Vendor + ExpenseTypeText + Date.ToString("yyyy-MM-dd") + Amount.ToString();
            }
        }
        public bool IsExpenseTypeMileage { get; set; }
        [SQLite.Ignore]
        public CFileAttachment ImageAttachment
        {
            get
            {
                return imageAttachment;
            }
            set
            {
                imageAttachment = value;
                RaisePropertyChanged("ImageAttachment");
            }
        }
        [SQLite.Ignore]
        private CFileAttachment imageAttachment { get; set; } = new CFileAttachment();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached, and the ImageAttachment setter
        /// is the only caller in this class.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// This static field is evaluated once when the class is initialized, so later changes to
        /// Settings.API_URL do not affect it.
        /// </summary>
        public static string ExpensesControllerURL = Settings.API_URL + "Expenses/";

        /// <summary>
        /// Always returns a list. If the API call fails it returns the local rows gathered so far,
        /// and if an exception is thrown it returns whatever had been built by then.
        /// </summary>
        public static async Task<List<CExpense>> GetExpensesList(CExpensesSearchCriteria SearchCriteria)
        {
            HttpResponseMessage HttpResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = ExpensesControllerURL + "GetExpenses";
            List<CExpense> ExpensesList = new List<CExpense>();

            try
            {
                var SQLiteConnection = CSQLite.GetSQLiteConnectionObject();
                // Creates the table if it is missing, so the read below also works on first run.
                SQLiteConnection.CreateTable<CExpense>();

                if (SearchCriteria.SQLiteID > 0)
                {
                    // Loads the whole table and filters it in memory, so an ID with no matching
                    // row gives an empty list.
                    ExpensesList = SQLiteConnection.Table<CExpense>().ToList().FindAll(o => o.SQLiteID == SearchCriteria.SQLiteID);
                }
                else
                {
                    ExpensesList = SQLiteConnection.Table<CExpense>().ToList();
                }

                if (SearchCriteria.GetPhotosFromApi == true)
                {                
                    CRequestParameters Params = new CRequestParameters();
                    Params.RequestURL = RequestURL;
                    // The request carries no criteria, and server rows are appended after the
                    // local rows. Nothing here removes duplicates between the two sources.
                    HttpResponse = await new CRequests().GetDataFromApi(Params);

                    if (HttpResponse.IsSuccessStatusCode == false)
                    {
                        // After a server failure the local rows come back without thumbnails and
                        // without the Type sync below.
                        return ExpensesList;
                    }

                    string Json = await HttpResponse.Content.ReadAsStringAsync();

                    // The response body is a JSON string whose content is itself JSON, so it is
                    // decoded twice: first to a string, then to the list.
                    foreach (var ExpenseFromVelromexEst in JsonConvert.DeserializeObject<List<CExpense>>(JsonConvert.DeserializeObject<string>(Json)))
                    {
                        // Type holds the numeric code. For example, 3 casts to MILEAGE, which
                        // gives the text Mileage and sets IsExpenseTypeMileage, a flag set only on
                        // server rows.
                        ExpenseFromVelromexEst.ExpenseType = (eExpenseType)ExpenseFromVelromexEst.Type;
                        ExpenseFromVelromexEst.ExpenseTypeText = GetExpenseTypeText(ExpenseFromVelromexEst.ExpenseType);

                        if (ExpenseFromVelromexEst.ExpenseType == eExpenseType.MILEAGE)
                        {
                            ExpenseFromVelromexEst.IsExpenseTypeMileage = true;
                        }
                      
                        ExpensesList.Add(ExpenseFromVelromexEst);
                    }

                    
                }

                if (SearchCriteria.GetImageThumbnails == true)
                {
                    foreach (var Expense in ExpensesList)
                    {
                        // Only rows with a RowKey get a thumbnail, looked up by ImageGUID, while
                        // local-only rows keep the empty default attachment.
                        if (Expense.RowKey.Length > 0)
                        {
                            Expense.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(Settings.BLOB_URL, Expense.ImageGUID, 100, 0);
                        }
                    }
                }

                foreach (var Expense in ExpensesList)  //For writing to SQLite properly
                {
                    // Copies the enum into the stored integer so that a later SQLite write keeps
                    // both in step; for example, GAS_OR_FUEL becomes 6.
                    Expense.Type = (int)Expense.ExpenseType;
                }
                             
            }
            catch (Exception ex)
            {
                RaygunClient.Current.Send(ex);
            }

            return ExpensesList;
        }

        /// <summary>
        /// Maps each enum value to its display label. A value outside the listed cases, such as one
        /// cast from an unknown server code, returns an empty string.
        /// </summary>
        public static string GetExpenseTypeText(eExpenseType ExpenseType)
        {
            string ExpenseTypeText = "";

            switch(ExpenseType)
            {
                case eExpenseType.NOT_SET:
                    ExpenseTypeText = "Not Set";
                    break;
                case eExpenseType.OTHER:
                    ExpenseTypeText = "Other/Misc";
                    break;
                case eExpenseType.MEALS_AND_ENTERTAINMENT:
                    ExpenseTypeText = "Meals/Entertainment";
                    break;
                case eExpenseType.MILEAGE:
                    ExpenseTypeText = "Mileage";
                    break;
                case eExpenseType.GOLF:
                    ExpenseTypeText = "Golf";
                    break;
                case eExpenseType.PARKING_OR_TRANSIT_PASSES:
                    ExpenseTypeText = "Parking/Transit Passes";
                    break;
                case eExpenseType.GAS_OR_FUEL:
                    ExpenseTypeText = "Gas/Fuel";
                    break;
            }

            return ExpenseTypeText;
        }

        /// <summary>
        /// The members take the default values 0 through 6 in order, and these integers are what
        /// Type stores and what UploadExpense sends.
        /// </summary>
        public enum eExpenseType
        {
            NOT_SET,
            OTHER,
            MEALS_AND_ENTERTAINMENT,
            MILEAGE,
            GOLF,
            PARKING_OR_TRANSIT_PASSES,
            GAS_OR_FUEL
        }

        /// <summary>
        /// Returns true on success or when there is nothing to do. It returns false on a
        /// non-success status or on any exception.
        /// </summary>
        public async Task<bool> UploadExpense()
        {
            bool WasUploadSuccessful = false;

            try
            {
                CRequestParameters Params = new CRequestParameters();
          
                if (IsDeleted == true)  //new receipt may have been deleted before it was ever saved.  In that case just skip the upload process
                {
                    // A deleted record with no RowKey never reached the server, so it counts as
                    // uploaded.
                    if (RowKey.Length == 0)
                    {
                        return true;
                    }

                    Params.RequestURL = ExpensesControllerURL + "/DeleteExpense";
                    Params.UriParameterNames = new List<string>() { "ExpenseGUID" };
                    Params.UriParameterValues = new List<string>() { RowKey };
                    var DeletionResponse = await new CRequests().DeleteFromApi(Params);
                    WasUploadSuccessful = DeletionResponse.IsSuccessStatusCode;

                    return WasUploadSuccessful;
                }

                string Base64JPEGString = "";

                // The picture field holds base64 from the local file when this is forced or when
                // no stored image exists. It holds the literal img/ when the attachment path is an
                // empty string. Otherwise it holds a stored image URL built from ImageGUID with
                // the _500.jpg suffix, and a null path also lands there.
                if (PassInBase64String == true || ImageGUID.Length == 0)
                {
                    Base64JPEGString = CImageHelper.GetBase64JPEGStringFromFilePath(ImageAttachment.ImageFilePath);
                }
                else if (ImageAttachment.ImageFilePath != null && ImageAttachment.ImageFilePath.Length == 0)
                {
                    Base64JPEGString = "img/";
                }
                else
                {
                    Base64JPEGString = Settings.BLOB_URL + ImageGUID + "_500.jpg";
                }
              
                // Type is sent as the enum's integer in text, for example GOLF as 4, and Date
                // passes through both CDateHelper calls before it is sent.
                var RequestBody = new { RowKey = RowKey,
                                        Vendor = Vendor,
                                        Type = ((int)ExpenseType).ToString(),
                                        Date = CDateHelper.ReturnDateAsEpochTime(CDateHelper.CompensateDateForLocalTimeAdjustment(Date)),
                                        Amount = Amount,
                                        Description = Description,
                                        PictureURL = Base64JPEGString };

                Params.RequestURL = ExpensesControllerURL + "/SaveExpense";
                Params.RequestBody = RequestBody;
                // An empty RowKey is sent as it is, and only the response status is read, not its
                // body.
                var HttpResponse = await new CRequests().PostToApi(Params);
                WasUploadSuccessful = HttpResponse.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                WasUploadSuccessful = false;
                RaygunClient.Current.Send(ex);
            }

            return WasUploadSuccessful;
        }
    }

    /// <summary>
    /// By default GetExpensesList returns every local row with thumbnails and does not fetch from
    /// the server. GetExpensesList reads SQLiteID, GetPhotosFromApi and GetImageThumbnails.
    /// </summary>
    public class CExpensesSearchCriteria
    {
        public int SQLiteID = 0;
        public bool IsMarkedForSynchronization = false;
        public bool GetPhotosFromApi = false;
        public bool GetImageThumbnails = true;
        public bool FilterDeleted = false;
    }
}
