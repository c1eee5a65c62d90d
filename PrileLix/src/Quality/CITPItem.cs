/*
 * Stores items for a job in a local SQLite table and refreshes them from the web API. GetFromAPI
 * fetches a job's items and replaces that job's stored rows. GetFromStorage reads them back and
 * fills the UI-only text fields and the form-template flag. Both methods create the table first,
 * so either can run on a fresh database. GetInspectionCodeAcronym turns an inspection code into
 * the short letter shown in the UI.
 */
using PrileLix.Forms;
using PrileLix.Utility;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static PrileLix.Settings;

namespace PrileLix.Quality
{
    /// <summary>
    /// Rows live in table tITPItems, keyed by the local auto-increment _id column, which is
    /// separate from ItemID.
    /// </summary>
    [Table("tITPItems")]
    public class CITPItem
    {
        //SQLITE FIELDS

        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }

        public int ItemID
        { get; set; }

        public bool Deleted
        { get; set; }

        public bool Closed
        { get; set; }

        public bool Highlight
        { get; set; }

        public int SectionID
        { get; set; }

        public int ItemNumber
        { get; set; }

        public eDocumentType VerificationDocumentType
        { get; set; }

        public int VerificationDocumentID
        { get; set; }

        public eResponsibleParty ResponsibleParty
        { get; set; }

        public eInspectionCode InspectionCodeContractor
        { get; set; }

        public eInspectionCode InspectionCodeOwner
        { get; set; }

        public eInspectionCode InspectionCodeConsultant
        { get; set; }
        public eInspectionCode InspectionCodeInspectionAgency
        { get; set; }
        public eInspectionCode InspectionCodeSubcontractor
        { get; set; }
        public bool SignatureRequiredContractor { get; set; }
        public bool SignatureRequiredOwner { get; set; }
        public bool SignatureRequiredConsultant { get; set; }
        public bool SignatureRequiredInspectionAgency { get; set; }

        /// <summary>
        /// Stored as received, but GetFromStorage sets it to true when an active form template's
        /// ParentTemplateID equals VerificationDocumentID.
        /// </summary>
        public bool ITPItemHasFormTemplate { get; set; }
        public string Job { get; set; } = "";
        public string SectionNumber { get; set; } = "";
        public eCategory Category { get; set; } = eCategory.DOCUMENTATION;
        public string Description { get; set; } = "";
        public string Frequency { get; set; } = "";
        public string AcceptanceCriteria { get; set; } = "";
        public string ReferenceDocument { get; set; } = "";
        /// <summary>
        /// Defaults to 1 January 1900 until GetFromAPI stamps each fetched item with the local
        /// time.
        /// </summary>
        public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);

        //custom fields (so the UI can work)
        public string SearchText { get; set; } = "";
        public string InspectionCodeText { get; set; } = "";
        /// <summary>
        /// Built by GetFromStorage from SectionNumber and ItemNumber, and left empty when
        /// SectionNumber is empty.
        /// </summary>
        public string HeaderText { get; set; } = "";


        /// <summary>
        /// Enum members carry explicit numbers, and those numbers are what SQLite stores and what
        /// Newtonsoft maps from JSON integers.
        /// </summary>
        public enum eCategory
        {
            DOCUMENTATION = 10,
            MATERIALS = 20,
            ACTIVITIES = 30,
            TURNOVER = 40
        }

        /// <summary>
        /// Declaration order does not follow numeric order here: EXTERNAL_DOCUMENT is 0 and
        /// SUBMITTAL is 14.
        /// </summary>
        public enum eDocumentType
        {
            SUBMITTAL = 14,
            FORM = 17,
            MEETING_MINUTES = 8,
            EXTERNAL_DOCUMENT = 0
        }

        public enum eInspectionCode
        {
            NONE = 0,
            HOLD_POINT = 10,
            WITNESS_POINT = 20,
            PERFORM = 30,
            REVIEW = 40,

            VISUAL_INSPECTION = 50
        }

        public enum eResponsibleParty
        {
            NONE = 0,
            CONTRACTOR = 10,
            SUBCONTRACTOR = 20,
            OWNER = 30,
            OTHER = 40
        }


        /// <summary>
        /// Built once, when the class is first used, from Settings.API_URL.
        /// </summary>
        static string QualityControllerURL = Settings.API_URL + @"Quality/";


        /// <summary>
        /// Requests the job's items with Job as a URI parameter, adding a timeout only when one is
        /// passed. On a success status it overwrites the job's stored rows. Any exception is sent
        /// to Raygun and swallowed, so callers only see the response status.
        /// </summary>
        public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CITPItem>();

            // This NotFound placeholder is what gets returned if an exception occurs before the
            // request completes.
            var ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            var RequestURL = QualityControllerURL + "GetITPItems";
            List<CITPItem> ITPItems = new List<CITPItem>();

            try
            {


                CRequestParameters RequestParameters = new CRequestParameters();
                RequestParameters.RequestURL = RequestURL;
                RequestParameters.UriParameterNames = new List<string>() { "Job" };
                RequestParameters.UriParameterValues = new List<string>() { Job };
                if (TimeoutLimit.HasValue)
                {
                    RequestParameters.UseTimeout = true;
                    RequestParameters.Timeout = TimeoutLimit.Value;
                }

                ResponseMessage = await new CRequests().GetDataFromApi(RequestParameters);

                //check data
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    // Returning here leaves the job's stored rows untouched.
                    return ResponseMessage;
                }

                //Extract items list from the JSON response
                ITPItems = JsonConvert.DeserializeObject<List<CITPItem>>(

                    JsonConvert.DeserializeObject(
                        await ResponseMessage.Content.ReadAsStringAsync()
                    ).ToString()
                );

                // The list above is parsed twice: the body is first parsed into a JSON value, and
                // its ToString output is then read as the list. This accepts both a plain JSON
                // array and a JSON string holding the array.
                ITPItems.ForEach(t => t.LastAPIFetchDate = DateTime.Now);

                //Add items to sqlite.    
                DatabaseConnection.Table<CITPItem>().Delete(t => t.Job == Job);
                // Deleting the job's rows first means a repeat fetch replaces the items rather
                // than duplicating them.
                DatabaseConnection.InsertAll(ITPItems);
            }
            catch (Exception e)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
            }

            return ResponseMessage;
        }


        /// <summary>
        /// Returns the job's stored items with SearchText, HeaderText and the form-template flag
        /// filled in. Active form templates are loaded once, then matched per item.
        /// </summary>
        public static List<CITPItem> GetFromStorage(string JobNumber)
        {
            List<CITPItem> ITPItems = new List<CITPItem>();
            var DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            DatabaseConnection.CreateTable<CITPItem>();

            ITPItems = DatabaseConnection.Table<CITPItem>().Where(o => o.Job == JobNumber).ToList();

            List<CFormTemplate> FormTemplates = CFormTemplate.GetFromStorage(
                new CFormTemplateSearchCriteria { ActiveOnly = true }
            );

            foreach (var ITPItem in ITPItems)
            {
                // For example, Description "Rebar", SectionNumber "03 20 00", ItemNumber 4 and
                // Frequency "Each pour" give "rebar 03 20 00 4 each pour".
                ITPItem.SearchText = (ITPItem.Description + " " + ITPItem.SectionNumber + " " + ITPItem.ItemNumber.ToString() + " " + ITPItem.Frequency).ToLower();

                // Find returns the first match or null; the fallback object lets the SQLiteID test
                // below run without a null check.
                var ITPItemHasFormTemplate = FormTemplates.Find(o => o.ParentTemplateID == ITPItem.VerificationDocumentID) ?? new CFormTemplate();

                if (ITPItemHasFormTemplate.SQLiteID > 0)
                {
                    //if an ITPItem has a form template (then the user can start a new form)
                    ITPItem.ITPItemHasFormTemplate = true;
                }


                //custom (add the section number and item number together)
                if (ITPItem.SectionNumber.Length > 0)
                {
                    // ItemNumber is an int, so its text has at least one digit; section "03 20 00"
                    // with item 4 gives "03 20 00 - 4".
                    if (ITPItem.ItemNumber.ToString().Length > 0)
                    {
                        ITPItem.HeaderText = ITPItem.SectionNumber + " - " + ITPItem.ItemNumber.ToString();
                    }
                    else
                    {
                        ITPItem.HeaderText = ITPItem.SectionNumber;
                    }

                    if (ITPItem.Description.Length > 0)
                    {
                        // Only the separator is added, not the description itself, giving for
                        // example "03 20 00 - 4: ".
                        ITPItem.HeaderText += ": ";
                    }
                }
            }


            return ITPItems;
        }


        /// <summary>
        /// Maps each named code to its letters, NONE to an empty string, and any other numeric
        /// value cast to the enum to "X".
        /// </summary>
        public static string GetInspectionCodeAcronym(eInspectionCode InspectionCode)
        {
            switch (InspectionCode)
            {
                case eInspectionCode.NONE: return "";
                case eInspectionCode.HOLD_POINT: return "H";
                case eInspectionCode.WITNESS_POINT: return "W";
                case eInspectionCode.PERFORM: return "P";
                case eInspectionCode.REVIEW: return "R";
                case eInspectionCode.VISUAL_INSPECTION: return "VI";
                default: return "X";
            }

        }
    }
}
