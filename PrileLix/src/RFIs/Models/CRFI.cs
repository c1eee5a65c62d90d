/*
 * Represents a request for information as both a SQLite row and a JSON payload, with display
 * helpers for bound views. GetFromStorage reads every local RFI row, filters it in memory, and
 * attaches answers, record relations, specification sections and drawing revisions from their own
 * tables. GetFromAPI downloads a job's RFIs. Inside one transaction it then deletes that job's
 * local RFIs, answers and relations and inserts the server's copies with all their children.
 * UploadToAPI posts a single record, and the option classes turn each enum into lists for pickers
 * that feed the write-only Selected setters.
 */
using PrileLix.Model;
using PrileLix.Drawings;
using PrileLix.Specifications;
using PrileLix.Utility;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrileLix.RFIs
{
    /// <summary>
    /// Rows live in table tRFIs. The [Ignore] members below are not columns; they are filled either
    /// from related tables by GetFromStorage or from the nested JSON the API returns.
    /// </summary>
    [Table("tRFIs")]
    public class CRFI : INotifyPropertyChanged
    {
        /// <summary>
        /// Stored as integer values in SQLite and in the JSON, so renumbering a member changes the
        /// meaning of existing rows. Each type other than External adds a letter to the number
        /// prefix in GetRFIPrefix.
        /// </summary>
        public enum eType
        {
            External = 1,
            Internal = 2,
            Subcontractors = 3,
            BIM = 4
        }

        /// <summary>
        /// Values are spaced rather than consecutive. Enum.GetValues sorts by value, so the status
        /// picker lists Draft, Issued For Response and Complete in that order.
        /// </summary>
        public enum eStatus
        {
            Complete = 50,
            Issued_For_Response = 20,
            Draft = 10
        }

        /// <summary>
        /// GetRFIPriorityOptionList lists these in value order: Low, Medium, High.
        /// </summary>
        public enum eUrgency
        {
            Low = 10,
            Medium = 30,
            High = 50
        }

        /// <summary>
        /// Built once when the type is first used, so it reflects Settings.API_URL at that moment;
        /// each endpoint name is appended to it.
        /// </summary>
        private static string ControllerURL = Settings.API_URL + "RFI/";

        /// <summary>
        /// Local row key, null until the row is inserted and SQLite assigns it. GetFromAPI deletes
        /// stale rows by this value.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int? SQLiteID { get; set; } = null;

        /// <summary>
        /// Server-side identity, and the unique index allows only one local row per value. Answers
        /// and record relations link to an RFI through this value, not through SQLiteID.
        /// </summary>
        [Unique]
        public int? RFIID { get; set; }
        public string Job { get; set; } = "";
        public int RFINumber { get; set; }
        public int SplitNumber { get; set; }
        public eType Type { get; set; } = eType.External;
        public eStatus Status { get; set; } = eStatus.Draft;
        public bool Deleted { get; set; } = false;
        public bool PreConstruction { get; set; } = false;
        public bool ScheduleImpact { get; set; } = false;
        public bool CostImpact { get; set; } = false;
        public string Subject { get; set; } = "";
        public DateTime DateInit { get; set; } = DateTime.Now;
        /// <summary>
        /// The year-1900 default is the "not set" sentinel for dates in this class; the display
        /// helpers below only show a date whose year is after 1900.
        /// </summary>
        public DateTime DueDate { get; set; } = new DateTime(1900, 01, 01);
        public string LastModifiedBy { get; set; } = "";
        public DateTime LastModifiedDate { get; set; } = new DateTime(1900, 01, 01);
        public string CreatedByName { get; set; } = "";
        public string CreatedByEmpNo { get; set; } = "";
        public string CreatedByCompany { get; set; } = "";
        public eUrgency Urgency { get; set; } = eUrgency.Medium;
        public string Question { get; set; } = "";
        public string Drawing { get; set; } = "";
        private DateTime? receivedDate { get; set; } = null;
        /// <summary>
        /// Any stored date before the year 2000, including the 1900 sentinel, reads back as null,
        /// so a received date in 1999 is reported as absent.
        /// </summary>
        public DateTime? ReceivedDate { get { return receivedDate != null && ((DateTime)receivedDate).Year >= 2000 ? receivedDate : null; } set { receivedDate = value; } }
        public bool BIMModelUpdated { get; set; } = false;
        public string ReceivedNumber { get; set; } = "";
        public DateTime ReturnedDate { get; set; } = new DateTime(1900, 1, 1);
        public int AssignedToContactID { get; set; }
        public string AssignedToContactName { get; set; } = "";
        public string AssignedToJobTitle { get; set; } = "";
        public int AssignedToCompanyID { get; set; }
        public string AssignedToCompanyName { get; set; } = "";
        public string AssignedToCompanyAddress1 { get; set; } = "";
        public string AssignedToCompanyAddress2 { get; set; } = "";
        public string AssignedToCompanyCity { get; set; } = "";
        public string AssignedToCompanyProvince { get; set; } = "";
        public string AssignedToCompanyPostalCode { get; set; } = "";
        public string AssignedToContactPhoneNumber { get; set; } = "";
        public string AssignedToContactFaxNumber { get; set; } = "";
        public string AssignedToContactEmail { get; set; } = "";
        public int ReceivedFromContactID { get; set; }
        public string ReceivedFromContactName { get; set; } = "";
        public string ReceivedFromJobTitle { get; set; } = "";
        public int ReceivedFromCompanyID { get; set; }
        public string ReceivedFromCompanyName { get; set; } = "";
        public string Remark { get; set; } = "";
        public bool WaitForPDFCache { get; set; } = false;
        /// <summary>
        /// Stamped with the download time on every RFI written by GetFromAPI.
        /// </summary>
        public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);

        [Ignore]
        public List<CRFIAnswer> Answers { get; set; } = new List<CRFIAnswer>();

        [Ignore]
        public List<CRecordRelation> RecordRelations { get; set; } = new List<CRecordRelation>();
        [Ignore]
        public List<CDrawingRevision> RelatedDrawings { get; set; } = new List<CDrawingRevision>();
        [Ignore]
        public List<CSpecSection> RelatedSpecs { get; set; } = new List<CSpecSection>();

        /// <summary>
        /// Write-only hook for a picker. A null selection leaves Status unchanged; otherwise the
        /// option's status is copied in. The two setters below work the same way for Type and
        /// Urgency.
        /// </summary>
        [Ignore]
        public CRFIStatusOption SelectedStatus { set { Status = (value == null) ? Status : value.Status; } }
        [Ignore]
        public CRFITypeOption SelectedType { set { Type = (value == null) ? Type : value.Type; } }
        [Ignore]
        public CRFIPriorityOption SelectedPriority { set { Urgency = (value == null) ? Urgency : value.Priority; } }
        [Ignore]
        public string CollectionViewBackgroundColor { get; set; } = "White";
        [Ignore]
        public bool IsReceivedDateVisible { get { return (ReceivedDate != null && ((DateTime)ReceivedDate).Year > 1900); } }
        [Ignore]
        public bool IsDueDateVisible { get { return DueDate.Year > 1900; } }
        /// <summary>
        /// Combines number and status, for example "PI-007.2 - Draft". Status text uses the
        /// coloured form, so a Complete RFI yields HTML markup here.
        /// </summary>
        [Ignore]
        public string RFIDisplayNumber { get { return GetRFINumberForDisplay() + " - " + GetStatusText(); } }
        /// <summary>
        /// Returns an empty string for the 1900 sentinel, so the label disappears rather than
        /// showing a placeholder date. DueDateText below follows the same rule.
        /// </summary>
        [Ignore]
        public string DateText { get { return (DateInit.Year > 1900) ? "Date: " + DateInit.ToString("yyyy-MM-dd") : ""; } }
        [Ignore]
        public string DueDateText { get { return (DueDate.Year > 1900) ? "Due: " + DueDate.ToString("yyyy-MM-dd") : ""; } }
        [Ignore]
        public string StatusText { get { return GetStatusText(); } }
        [Ignore]
        public string AssignedToDisplayText
        {
            get
            {
                // Falls back to the "--- Select ---" prompt while no contact name is set. The
                // company name is shown in brackets even when it is empty.
                return (AssignedToContactName.Length > 0) ? AssignedToContactName + " (" + AssignedToCompanyName + ")" : "--- Select ---";
            }
        }
        [Ignore]
        public string ReceivedFromDisplayText
        {
            get
            {
                return (ReceivedFromContactName.Length > 0) ? ReceivedFromContactName + " (" + ReceivedFromCompanyName + ")" : "--- Select ---";
            }
        }
        /// <summary>
        /// Counts every answer. The checks below ignore items flagged Deleted, so for them a list
        /// holding only deleted entries still counts as empty.
        /// </summary>
        [Ignore]
        public bool NoAnswers { get { return Answers.Count == 0; } }
        [Ignore]
        public bool NoRelatedSpecifications { get { return RelatedSpecs.Where(t => (!t.Deleted)).Count() == 0;  } }
        [Ignore]
        public bool NoRelatedDrawings { get { return RelatedDrawings.Where(t => (!t.Deleted)).Count() == 0; } }
        [Ignore]
        public CFileAttachment PDFCacheFile { get; set; } = new CFileAttachment();
        [Ignore]
        public List<CFileAttachment> AttachmentFiles { get; set; } = new List<CFileAttachment>();
        [Ignore]
        public bool NoAttachmentFiles { get { return AttachmentFiles.Where(t => (!t.Deleted)).Count() == 0; } }
        [Ignore]
        public List<CFileAttachment> ReferenceFiles { get; set; } = new List<CFileAttachment>();
        [Ignore]
        public bool NoReferenceFiles { get { return ReferenceFiles.Where(t => (!t.Deleted)).Count() == 0; } }
        [Ignore]
        public List<CFileAttachment> DrawingFiles { get; set; } = new List<CFileAttachment>();
        [Ignore]
        public List<CFileAttachment> SpecificationFiles { get; set; } = new List<CFileAttachment>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passing the default empty name tells listeners that all properties may have changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Signals that every bound property may have changed by passing a null property name. The
        /// handler is invoked without a null check, so when nothing is subscribed the resulting
        /// exception is caught and ignored.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates any missing table for the RFI and for each related type read or written here.
        /// Both the storage read and the API sync call it first, so their queries never hit an
        /// absent table.
        /// </summary>
        public static void GenerateRequiredTables(SQLiteConnection DatabaseConnection)
        {
            DatabaseConnection.CreateTable<CRFI>();
            DatabaseConnection.CreateTable<CRFIAnswer>();
            DatabaseConnection.CreateTable<CRecordRelation>();
            DatabaseConnection.CreateTable<CSpecSection>();
            DatabaseConnection.CreateTable<CDrawingRevision>();
            DatabaseConnection.CreateTable<CDrawing>();
            DatabaseConnection.CreateTable<CDrawingDiscipline>();
            DatabaseConnection.CreateTable<CDrawingSet>();
        }

        /// <summary>
        /// Loads the whole RFI table and filters in memory. A zero ID or an empty Job in the
        /// criteria means no restriction on that field, so an empty criteria object returns every
        /// stored RFI.
        /// </summary>
        public static List<CRFI> GetFromStorage(CRFISearchCriteria Criteria)
        {
            List<CRFI> RFIs = new List<CRFI>();

            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            GenerateRequiredTables(DatabaseConnection);
            RFIs = DatabaseConnection.Table<CRFI>().ToList();
            if (Criteria.SQLiteID > 0) RFIs.RemoveAll(new Predicate<CRFI>(t => { return t.SQLiteID != Criteria.SQLiteID; }));
            if (Criteria.RFIID > 0) RFIs.RemoveAll(new Predicate<CRFI>(t => { return t.RFIID != Criteria.RFIID; }));
            if (Criteria.Job.Length > 0) RFIs.RemoveAll(new Predicate<CRFI>(t => { return t.Job != Criteria.Job; }));

            // Answers are read for all jobs and matched per RFI below, while specs, drawings and
            // relations are first narrowed to the criteria's job.
            List<CRFIAnswer> RFIAnswers = CRFIAnswer.GetFromStorage();
            List<CSpecSection> RelatedSpecs = CSpecSection.GetFromStorage(new CSpecSectionSearchCriteria { Job = Criteria.Job });
            List<CDrawingRevision> RelatedDrawings = CDrawingRevision.GetFromStorage(new CDrawingRevisionSearchCriteria { Job = Criteria.Job });
            List<CRecordRelation> RecordRelations = CRecordRelation.GetFromStorage(new CRecordRelationSearchCriteria { JobNumber = Criteria.Job, ParentRecordType = CRecordRelation.eRecordType.RFI });

            foreach (CRFI Result in RFIs)
            {
                // Each RFI takes only answers carrying its RFIID, ordered by highest AnswerNumber
                // first, and only relations whose parent ID is its RFIID.
                Result.Answers = RFIAnswers.Where(t => t.RFIID == Result.RFIID).OrderByDescending(t => t.AnswerNumber).ToList();
                Result.RecordRelations = RecordRelations.Where(t => t.ParentRecordID == Result.RFIID).ToList();

                // A spec or drawing is attached only when one of this RFI's relations names both
                // its type and its ID: SpecSection relations match SectionID, and Drawing
                // relations match DrawingID.
                Result.RelatedSpecs = RelatedSpecs.Where(t => Result.RecordRelations.Exists(x => (x.ChildRecordType == CRecordRelation.eRecordType.SpecSection && x.ChildRecordID == t.SectionID))).ToList();
                Result.RelatedDrawings = RelatedDrawings.Where(t => Result.RecordRelations.Exists(x => (x.ChildRecordType == CRecordRelation.eRecordType.Drawing && x.ChildRecordID == t.DrawingID))).ToList();
            }

            return RFIs;
        }

        /// <summary>
        /// Replaces the local copy of one job's RFIs with the server's copy. A failed HTTP status
        /// is returned unchanged and leaves local data untouched. Any exception during the sync is
        /// reported, rolls back the transaction and becomes a 500 response. The optional timeout is
        /// applied to the request only when it is given.
        /// </summary>
        public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
        {
            // Captured before the download so the rows to delete are known. An empty Job applies
            // no filter, so in that case every local RFI lands in this list.
            List<CRFI> LocalRFIs = GetFromStorage(new CRFISearchCriteria { Job = Job });

            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            GenerateRequiredTables(DatabaseConnection);
            
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = ControllerURL + "GetRFIs";

            List<CRFI> RFIs = new List<CRFI>();

            try
            {
                CRequestParameters RequestParams = new CRequestParameters { RequestURL =  RequestURL };
                RequestParams.UriParameterNames = new List<string> { "Job" };
                RequestParams.UriParameterValues = new List<string>{ Job };
                if (TimeoutLimit != null)
                {
                    RequestParams.UseTimeout = true;
                    RequestParams.Timeout = (TimeSpan)TimeoutLimit;
                }

                ResponseMessage = await new CRequests().GetDataFromApi(RequestParams);
                // Returning here leaves the local tables exactly as they were.
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }

                List<CRFI> TableRFIs = LocalRFIs;
                List<CRFIAnswer> DeletableRFIAnswers = new List<CRFIAnswer>();
                TableRFIs.ForEach(t =>
                {
                    DeletableRFIAnswers.AddRange(t.Answers);
                });

                // Each ID list is comma-joined for an SQL IN clause; for example, rows 4 and 9
                // give "4, 9".
                string ParentRecordTypeString = ((int)CRecordRelation.eRecordType.RFI).ToString();
                string DatabaseIDs = String.Join(", ", TableRFIs.Select(t => t.SQLiteID));
                string RFIIDs = String.Join(", ", TableRFIs.Select(t => t.RFIID));
                string RFIAnswerIDs = String.Join(", ", DeletableRFIAnswers.Select(t => t.SQLiteID));

                string ResultContent = await ResponseMessage.Content.ReadAsStringAsync();

                // Deletes and inserts run in one transaction. Deserialization also happens inside
                // it, so malformed JSON rolls back the deletes instead of leaving the job empty.
                DatabaseConnection.BeginTransaction();
                // Guarded so that no DELETE runs when there are no local RFIs. Relation rows are
                // removed by parent type RFI and server RFIID, not by local ID.
                if (TableRFIs.Count > 0)
                {
                    DatabaseConnection.Execute("DELETE FROM tRFIs WHERE _id IN ( " + DatabaseIDs + ");");
                    DatabaseConnection.Execute("DELETE FROM tRecordRelations WHERE ParentRecordType = " + ParentRecordTypeString + " AND ParentRecordID IN ( " + RFIIDs + ");");
                }

                if (DeletableRFIAnswers.Count > 0)
                {
                    DatabaseConnection.Execute("DELETE FROM tRFIAnswers WHERE _id IN ( " + RFIAnswerIDs + " );");
                }

                
                // A null result makes the ForEach below throw, and the catch then rolls everything
                // back.
                RFIs = JsonConvert.DeserializeObject<List<CRFI>>(ResultContent);
                List<CRFIAnswer> APIAnswers = new List<CRFIAnswer>();
                List<CSpecSection> APISpecs = new List<CSpecSection>();
                List<CDrawingRevision> APIDrawingRevisions = new List<CDrawingRevision>();
                List<CRecordRelation> APIRecordRelations = new List<CRecordRelation>();

                // Flattens each RFI's nested collections into one list per table and stamps the
                // fetch time before anything is written.
                RFIs.ForEach(t =>
                {
                    APIAnswers.AddRange(t.Answers);
                    APISpecs.AddRange(t.RelatedSpecs);
                    APIDrawingRevisions.AddRange(t.RelatedDrawings);
                    APIRecordRelations.AddRange(t.RecordRelations);
                    t.LastAPIFetchDate = DateTime.Now;
                });

                List<CDrawing> APIDrawings = new List<CDrawing>();
                List<CDrawingDiscipline> APIDrawingDisciplines = new List<CDrawingDiscipline>();
                List<CDrawingSet> APIDrawingSets = new List<CDrawingSet>();
                // Each revision carries its drawing, discipline and set, and each of these goes to
                // its own table.
                APIDrawingRevisions.ForEach(t => { APIDrawings.Add(t.Drawing); APIDrawingDisciplines.Add(t.Discipline); APIDrawingSets.Add(t.Set); });

                // The RFIs are written first, followed by answers, relations, drawings and specs.
                // Commit makes them permanent together with the deletes above.
                DatabaseConnection.InsertOrReplaceAll(RFIs,true);
                DatabaseConnection.InsertOrReplaceAll(APIAnswers, true);
                DatabaseConnection.InsertOrReplaceAll(APIRecordRelations, true);
                DatabaseConnection.InsertOrReplaceAll(APIDrawingRevisions, true);
                DatabaseConnection.InsertOrReplaceAll(APIDrawings, true);
                DatabaseConnection.InsertOrReplaceAll(APIDrawingDisciplines, true);
                DatabaseConnection.InsertOrReplaceAll(APIDrawingSets, true);
                DatabaseConnection.InsertOrReplaceAll(APISpecs, true);
                DatabaseConnection.Commit();
            }
            catch(Exception e)
            {
                // Rollback is only attempted while a transaction is open, because an exception
                // raised before BeginTransaction, such as one from the request, has nothing to
                // undo.
                if (DatabaseConnection.IsInTransaction)
                {
                    DatabaseConnection.Rollback();
                }
                ResponseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
            }

            return ResponseMessage;
        }

        /// <summary>
        /// Sends this record, serialized as the request body, to the SaveRFI endpoint and returns
        /// the server's response. If the post throws, the exception is reported and the initial
        /// NotFound response is returned instead.
        /// </summary>
        public async Task<HttpResponseMessage> UploadToAPI()
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = ControllerURL + "SaveRFI";

            try
            {
                CRequestParameters RequestParams = new CRequestParameters { RequestURL = RequestURL };
                RequestParams.RequestBody = this;

                ResponseMessage = await new CRequests().PostToApi(RequestParams);

                if (ResponseMessage.IsSuccessStatusCode)
                {
                    string ResultContent = await ResponseMessage.Content.ReadAsStringAsync();

                    var UploadResult = JsonConvert.DeserializeObject<CRFI>(ResultContent);
                }
            }
            catch (Exception e)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
            }

            return ResponseMessage;
        }
        /// <summary>
        /// Pads the number to at least three digits and appends the split after a dot when it is
        /// above zero. PreConstruction with Type Internal, RFINumber 7 and SplitNumber 2 gives
        /// "PI-007.2"; an External RFI 1234 with no split gives "1234".
        /// </summary>
        public string GetRFINumberForDisplay()
        {
            return GetRFIPrefix() + RFINumber.ToString("D3") + ((SplitNumber > 0) ? "." + SplitNumber.ToString() : "");
        }
        public string GetRFIPrefix()
        {
            string Prefix = "";
            if (PreConstruction)
            {
                Prefix += "P";
            }

            switch (Type)
            {
                case eType.BIM:
                    Prefix += "B";
                    break;
                case eType.Internal:
                    Prefix += "I";
                    break;
                case eType.Subcontractors:
                    Prefix += "S";
                    break;
            }

            if (Prefix.Length > 0)
            {
                Prefix += "-";
            }

            return Prefix;
        }
        public string GetStatusText(bool Colour = true)
        {
            return GetStatusText(Status, Colour);
        }
        /// <summary>
        /// Only Complete has a coloured form, wrapped in an HTML span; the picker list passes false
        /// to get plain text. Any value outside the enum gives a visible placeholder.
        /// </summary>
        public static string GetStatusText(eStatus Status, bool Colour = true)
        {
            switch (Status)
            {
                case eStatus.Draft:
                    return "Draft";
                case eStatus.Issued_For_Response:
                    return "Issued For Response";
                case eStatus.Complete:
                    return Colour ? "<span style='color:blue;'>Complete</span>" : "Complete";
            }

            return "XXX - Unknown - XXX";
        }
    }

    /// <summary>
    /// Zero and empty values mean "do not filter" in GetFromStorage.
    /// </summary>
    public class CRFISearchCriteria
    {
        public int RFIID = 0;
        public string Job = "";
        public int SQLiteID = 0;
    }

    public class CRFIStatusOption
    {
        public string DisplayName { get; set; }
        public CRFI.eStatus Status { get; set; }

        /// <summary>
        /// Builds one option per status in ascending value order, using the plain, uncoloured text
        /// for display.
        /// </summary>
        public static List<CRFIStatusOption> GetRFIStatusOptionList()
        {
            List<CRFIStatusOption> Result = new List<CRFIStatusOption>();

            foreach (CRFI.eStatus Status in System.Enum.GetValues(typeof(CRFI.eStatus)))
            {
                Result.Add(new CRFIStatusOption { DisplayName = CRFI.GetStatusText(Status, false), Status = Status });
            }

            return Result;
        }
    }

    public class CRFITypeOption
    {
        public string DisplayName { get; set; }
        public CRFI.eType Type { get; set; }

        public static List<CRFITypeOption> GetRFITypeOptionList()
        {
            List<CRFITypeOption> Result = new List<CRFITypeOption>();

            foreach (CRFI.eType Type in System.Enum.GetValues(typeof(CRFI.eType)))
            {
                // Uses the raw enum name, so Subcontractors and BIM appear exactly as declared.
                Result.Add(new CRFITypeOption { DisplayName = Type.ToString(), Type = Type });
            }

            return Result;
        }
    }

    public class CRFIPriorityOption
    {
        public string DisplayName { get; set; }
        public CRFI.eUrgency Priority { get; set; }

        public static List<CRFIPriorityOption> GetRFIPriorityOptionList()
        {
            List<CRFIPriorityOption> Result = new List<CRFIPriorityOption>();

            foreach (CRFI.eUrgency Priority in System.Enum.GetValues(typeof(CRFI.eUrgency)))
            {
                // Passes the enum name through the shared friendly-text helper before display.
                Result.Add(new CRFIPriorityOption { DisplayName = CFunctions.ConvertEnumToFriendlyText(Priority.ToString()), Priority = Priority });
            }
            return Result;
        }
    }

}
