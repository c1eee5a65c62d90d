/*
 * Keeps site instructions in a local SQLite table, refreshes them one job at a time from a web
 * API, and reads them back filtered by search criteria. GetFromAPI downloads a job's instructions
 * and stamps each with the fetch time. It then deletes that job's stored rows and inserts the new
 * instructions and their disciplines. GetFromStorage loads the rows, filters them in memory and
 * attaches each row's stored discipline. Both methods create the tables first, so they also work
 * on a new database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PrileLix.Drawings;
using PrileLix.Utility;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
 
namespace PrileLix.SiteInstructions
{
    [SQLite.Table("tSiteInstructions")]
    public class CSiteInstruction : INotifyPropertyChanged
    {
        /// <summary>
        /// Built once when the class is first used, so a later change to Settings.API_URL is not
        /// picked up.
        /// </summary>
        private static string SiteInstructionsControllerURL = Settings.API_URL + @"SiteInstructions/";

        public string Job { get; set; } = "";
        /// <summary>
        /// Null until the row is inserted, when SQLite assigns the auto-increment value.
        /// </summary>
        [SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("_id")]
        public int? SQLiteID { get; set; } = null;
        /// <summary>
        /// Because of this constraint, SQLite's INSERT OR REPLACE removes any stored row with the
        /// same server ID, so downloading again does not create duplicates.
        /// </summary>
        [SQLite.Unique]
        public int? SiteInstructionID { get; set; } = null;
        public string Number { get; set; } = "";
        public string Description { get; set; } = "";
        public DateTime Date { get; set; } = new DateTime(1900, 1, 1);
        public int Version { get; set; } = 1;
        public string VersionGroup { get; set; } = "";
        public bool IsCurrentVersion { get; set; } = true;
        public bool Deleted { get; set; } = false;
        public eStatus Status { get; set; } = eStatus.OPEN;
        public string LastModifiedByUser { get; set; } = "";
        public DateTime LastModifiedByDate { get; set; } = new DateTime(1900, 1, 1);
        public string VelromexNotes { get; set; } = "";
        public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);
        [SQLite.Ignore]
        public string StatusText
        {
            get { return GetStatusText(true); }
        }
        /// <summary>
        /// Stored rows keep these numbers, so changing a value changes the meaning of saved data.
        /// </summary>
        public enum eStatus { OPEN = 0, COMPLETE = 50, VOID = 60, SUPERCEDED = 90 }
        /// <summary>
        /// Links to a stored discipline. GetFromStorage turns this number into the Discipline
        /// object.
        /// </summary>
        public int DisciplineID { get; set; } = 0;

        /// <summary>
        /// Not stored. It is filled from the API JSON, or looked up by DisciplineID when loading
        /// from storage.
        /// </summary>
        [SQLite.Ignore]
        public CDrawingDiscipline Discipline { get; set; } = new CDrawingDiscipline();
        [SQLite.Ignore]
        public CFileAttachment DocumentAttachment { get; set; } = new CFileAttachment();

        [SQLite.Ignore]
        public string ListViewText
        {
            get { return Number + " " + Discipline.Name; }
        }
        [SQLite.Ignore]
        public string CollectionViewBackgroundColor { get; set; } = "White";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A null property name tells bindings that every property changed. With no subscribers,
        /// Invoke throws, and the empty catch absorbs that.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception)
            {
            }
        }

        public static List<CSiteInstruction> GetFromStorage(CSiteInstructionSearchCriteria Criteria)
        {
            List<CSiteInstruction> QueryResult = new List<CSiteInstruction>();
            SQLite.SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            // Creates the tables if they are missing, so the query below does not fail on first
            // run.
            DatabaseConnection.CreateTable<CSiteInstruction>();
            DatabaseConnection.CreateTable<CDrawingDiscipline>();

            QueryResult = DatabaseConnection.Table<CSiteInstruction>().ToList();

            // Filters only apply when their criteria value is positive or non-empty, and they
            // combine. For example, Job "A" with both IDs 0 returns every row of job A.
            if (Criteria.SQLiteID > 0) { QueryResult.RemoveAll(t => t.SQLiteID != Criteria.SQLiteID); }
            if (Criteria.SiteInstructionID > 0) { QueryResult.RemoveAll(t => t.SiteInstructionID != Criteria.SiteInstructionID); }

            if (Criteria.Job.Length > 0) { QueryResult.RemoveAll(t => t.Job != Criteria.Job); }

            List<CDrawingDiscipline> Disciplines = CDrawingDiscipline.GetFromStorage();

            foreach (CSiteInstruction Result in QueryResult)
            {
                // When no discipline matches, a new empty discipline is attached instead of null,
                // so ListViewText can still read Discipline.Name.
                Result.Discipline = Disciplines.Where(t => t.DisciplineID == Result.DisciplineID).DefaultIfEmpty(new CDrawingDiscipline()).FirstOrDefault();
            }

            return QueryResult;
        }

        public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            DatabaseConnection.CreateTable<CSiteInstruction>();
            DatabaseConnection.CreateTable<CDrawingDiscipline>();

            // Returned as-is if an exception occurs before a response arrives.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);

            string URL = SiteInstructionsControllerURL + @"GetSiteInstructions";

            List<CSiteInstruction> APIResponse = new List<CSiteInstruction>();

            try
            {
                CRequestParameters Parameters = new CRequestParameters();
                Parameters.RequestURL = URL;

                Parameters.UriParameterNames = new List<string>() { "Job" };
                Parameters.UriParameterValues = new List<string>() { Job };
                if (TimeoutLimit != null) { Parameters.UseTimeout = true; Parameters.Timeout = TimeoutLimit.Value; }

                ResponseMessage = await new CRequests().GetDataFromApi(Parameters);

                // On a failed status the stored rows are left untouched.
                if (ResponseMessage.IsSuccessStatusCode == false) { return ResponseMessage; }

                APIResponse = JsonConvert.DeserializeObject<List<CSiteInstruction>>(await ResponseMessage.Content.ReadAsStringAsync());

                List<CDrawingDiscipline> APIDrawingDisciplines = new List<CDrawingDiscipline>();

                APIResponse.ForEach(t => { APIDrawingDisciplines.Add(t.Discipline); t.LastAPIFetchDate = DateTime.Now; });

                // Clearing the job's rows first means instructions the API no longer returns
                // disappear locally. Other jobs' rows and the disciplines are kept.
                DatabaseConnection.Table<CSiteInstruction>().Delete(t => t.Job == Job);

                // The true argument wraps each batch in a transaction.
                DatabaseConnection.InsertOrReplaceAll(APIResponse, true);
                DatabaseConnection.InsertOrReplaceAll(APIDrawingDisciplines, true);

            }
            catch (Exception ex)
            {
                // The error is only reported. The caller still gets the last response, which may
                // show success even if saving failed.
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(ex);
            }

            return ResponseMessage;
        }

        public string GetStatusText(bool Colour = true)
        {
            return GetStatusText(this.Status, Colour);
        }

        /// <summary>
        /// With Colour set, the text comes wrapped in an HTML span. Only COMPLETE is blue. Values
        /// not listed fall back to friendly enum text.
        /// </summary>
        public static string GetStatusText(eStatus Status, bool Colour = true)
        {
            switch (Status)
            {
                case eStatus.OPEN: return !Colour ? "Open" : @"<span style=""color: Black;"">Open</span>";
                case eStatus.COMPLETE: return !Colour ? "Complete" : @"<span style=""color: Blue;"">Complete</span>";
                case eStatus.VOID: return !Colour ? "Void" : @"<span style=""color: Black;"">Void</span>";
                case eStatus.SUPERCEDED: return !Colour ? "Superceded" : @"<span style=""color: Black;"">Superceded</span>";
                default: return CFunctions.ConvertEnumToFriendlyText(Status.ToString());
            }
        }
    }

    /// <summary>
    /// An empty Job or a zero ID means that field does not filter.
    /// </summary>
    public class CSiteInstructionSearchCriteria
    {
        public string Job = "";
        public int SiteInstructionID = 0;
        public int SQLiteID = 0;
    }
}
