/*
 * Downloads policy PDFs, stores each document's URL in a local SQLite table, and opens saved PDFs.
 * SavePdfFromURL asks the API for a document's URL through GetDocumentURLFromApi, downloads the
 * bytes, writes them through the platform file utility as "<id>.pdf" in "Documents", then records
 * the ID and URL with SaveMetadata. GetMetadata reads that record back. Each database method calls
 * CreateTable first, so the table exists before any read or write. Exceptions on the network paths
 * are sent to Raygun and turned into empty or false results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using SQLite;
using System.Threading.Tasks;

using PrileLix.Utility;

using Xamarin.Forms;
using Xamarin.Essentials;
using PrileLix.DependencyServices;
using Raygun4Xamarin.Forms;

namespace PrileLix.Documents
{
    [Table("tDocuments"),]
    public class CDocument
    {
        public CDocument() { }

        static string PoliciesControllerURL = Settings.API_URL + "Policies/";

        [PrimaryKey, AutoIncrement, SQLite.Column("_id")]
        public int? SQLiteID { get; set; }
        /// <summary>
        /// SQLiteID is null on new instances. INSERT OR REPLACE in SaveMetadata therefore replaces
        /// a row on a clash with this unique column, so each DocumentID keeps only one row.
        /// </summary>
        [Unique]
        public int? DocumentID { get; set; }
        public string DocumentUri { get; set; } = "";

        public void SaveMetadata()
        {
            SQLiteConnection ThisSQLiteObject = CSQLite.GetSQLiteConnectionObject();
            ThisSQLiteObject.CreateTable<CDocument>();

            // The query string is cut off before storing, so "a/b.pdf?x=1" is saved as "a/b.pdf".
            if (this.DocumentUri.Contains("?"))
            {
                this.DocumentUri = this.DocumentUri.Substring(0, this.DocumentUri.IndexOf("?"));
            }
             
            ThisSQLiteObject.InsertOrReplace(this);
        }
        public static CDocument GetMetadata(int DocumentID)
        {
            SQLiteConnection ThisSQLiteObject = CSQLite.GetSQLiteConnectionObject();
            ThisSQLiteObject.CreateTable<CDocument>();

            var All = ThisSQLiteObject.Table<CDocument>().ToList();
            var ThisDocument = ThisSQLiteObject.Table<CDocument>().Where(t => t.DocumentID == DocumentID).FirstOrDefault();

            // When no row matches, an empty instance is returned with a null DocumentID and an
            // empty DocumentUri, never null.
            return ThisDocument ?? new CDocument();
        }
        public static async Task<string> GetDocumentURLFromApi(int DocumentID)
        {
            SQLiteConnection ThisSQLiteObject = CSQLite.GetSQLiteConnectionObject();
            ThisSQLiteObject.CreateTable<CDocument>();

            // Response starts as a NotFound response so it has a value before the try block.
            HttpResponseMessage Response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            String DocumentURLOfRequestedPDF = "";

            string RequestURL = PoliciesControllerURL + "GetPDF";

            CRequestParameters RequestParameters = new CRequestParameters();
            RequestParameters.RequestURL = RequestURL;

            List<string> HeaderNames = new List<string>();
            List<string> HeaderValues = new List<string>();
            // The ID goes to the API as a request header named DocumentID, not as a query
            // parameter.
            HeaderNames.Add("DocumentID");
            HeaderValues.Add(DocumentID.ToString());
            RequestParameters.HeaderNames = HeaderNames;
            RequestParameters.HeaderValues = HeaderValues;

            try
            {
                Response = await new CRequests().GetDataFromApi(RequestParameters);

                if (Response.IsSuccessStatusCode == false)
                {
                    // An empty string signals failure; SavePdfFromURL then returns false without
                    // downloading.
                    return "";
                }
                else
                {
                    string SerializedResponseToString = await Response.Content.ReadAsStringAsync();
                    // The body is decoded twice because the response is a JSON string whose
                    // content is itself a JSON-encoded string. The first pass yields that inner
                    // JSON text, and the second yields the URL.
                    var DeserializedJson = JsonConvert.DeserializeObject<string>(SerializedResponseToString);
                    DocumentURLOfRequestedPDF = JsonConvert.DeserializeObject<string>(DeserializedJson);
                }
            }
            catch (Exception ex)
            {
                // After reporting, the method returns whatever URL was assigned before the
                // exception, usually an empty string.
                RaygunClient.Current.Send(ex);
            }

            return DocumentURLOfRequestedPDF;
        }
        public static async Task<bool> SavePdfFromURL(int DocumentID)
        {
            //call to determine URL
            try
            {
                string DocumentUri = await GetDocumentURLFromApi(DocumentID);

                if (DocumentUri.Length > 0)
                {
                    using (HttpClient Client = new HttpClient())
                    {
                        // The download uses the app's configured request timeout.
                        Client.Timeout = TimeSpan.FromMilliseconds(Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS);
                        IFileUtility ThisFileManager = DependencyService.Get<IFileUtility>();
                        string filename = DocumentID.ToString() + ".pdf"; //build file name

                        byte[] fileBytes = await Client.GetByteArrayAsync(DocumentUri);
                        //use DependencyService to write the file
                        await ThisFileManager.SaveExternalFileAsync(filename, "Documents", fileBytes);

                        CDocument ThisDocument = new CDocument();
                        ThisDocument.DocumentID = DocumentID;
                        ThisDocument.DocumentUri = DocumentUri;

                        // Metadata is saved only after the file write finishes. An exception at
                        // any earlier step goes to the catch, so no record is kept and the method
                        // returns false.
                        ThisDocument.SaveMetadata();//save document metadata to local sqlite database

                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                RaygunClient.Current.Send(ex);
            }
            return false;

        }
        public static async Task<bool> OpenPdf (int DocumentID)
        {
            // The permission result is not checked; opening is attempted either way.
            await Permissions.RequestAsync<Permissions.StorageRead>();

            // Scheduled synchronization is turned off while the PDF is opened. The previous value
            // is kept so it can be restored afterwards.
            bool SyncScheduleValue = Settings.SynchronizeOnSchedule();
            Settings.SetSynchronizeOnSchedule(false);
            bool Opened = false;
            try
            {
                Opened = DependencyService.Get<IFileUtility>().OpenPdf(DocumentID);
            }
            catch (Exception ex)
            {
                RaygunClient.Current.Send(ex);
            }
            // The earlier synchronization setting is restored after one second, even when opening
            // threw.
            await Task.Delay(1000);
            Settings.SetSynchronizeOnSchedule(SyncScheduleValue);
            return Opened;
        }
    }
}
