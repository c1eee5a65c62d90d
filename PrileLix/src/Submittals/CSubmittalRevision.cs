/*
 * Models one revision of a submittal as a row of the local SQLite table tSubmittalRevisions and
 * supplies the display text and colours for it. GetFromAPI fetches a job's revisions from the
 * Submittals controller, stamps them with the fetch time and replaces that job's local rows.
 * GetFromStorage then reads the table and narrows it in memory with a CSubmittalSearchCriteria.
 * Dates use 1 January 1900 as the unset value. Every [Ignore] property is either computed from
 * stored columns or kept only in memory, so none is written to the table.
 */
using FFImageLoading.Forms;
using PrileLix.Utility;
using Newtonsoft.Json;
using Plugin.Media.Abstractions;
using Raygun4Xamarin.Forms;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using static PrileLix.Submittals.CSubmittal;
using static PrileLix.Utility.CFunctions;

namespace PrileLix.Submittals
{
    [Table("tSubmittalRevisions")]
    public class CSubmittalRevision : INotifyPropertyChanged
    {
        private static readonly string ControllerURL = Settings.API_URL + "Submittals/";

        /// <summary>
        /// GetShortStatus maps each named value to an abbreviation. Any other integer cast to this
        /// enum comes back as "Unknown".
        /// </summary>
        public enum eStatus
        {            
            Not_Set = 0,
            Reviewed_as_Submitted = 10,
            Reviewed_as_Noted = 30,
            Revise_and_Resubmit = 50,
            Rejected = 70,
            For_Information = 90,
            Not_Reviewed = 110
        };

        /// <summary>
        /// TBS has no case in GetUrgencyText, so it is shown as "XXX - Unknown - XXX".
        /// </summary>
        public enum eUrgency
        {
            TBS = -1, 
            LOW = 10, 
            MEDIUM = 30, 
            HIGH = 50
        }
        //tSubmittalRevisions columns
        [PrimaryKey, AutoIncrement, Column("_id")] public int? SQLiteID { get; set; }
        [Unique] public int? SubmittalRevisionID { get; set; }
        public int SubmittalID { get; set; }
        public string Job { get; set; } = "";
        /// <summary>
        /// Every date defaults to 1 January 1900. The text properties treat any year up to 1900 as
        /// unset, while the overdue colour checks test for a year of exactly 1900.
        /// </summary>
        public DateTime ReceivedDueDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime ReceivedDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime SentDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime ReturnedDueDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime ReturnedDate { get; set; } = new DateTime(1900, 1, 1);
        public DateTime ForwardedDate { get; set; } = new DateTime(1900, 1, 1);

        public string Description { get; set; } = "";

        public string Remarks { get; set; } = "";

        public string ReviewComments { get; set; } = "";

        public eUrgency Urgency { get; set; } = eUrgency.MEDIUM;

        /// <summary>
        /// Left at -1, GetSpecReference formats this as "-01", which produces a double hyphen in
        /// the reference.
        /// </summary>
        public int Revision { get; set; } = -1;
        public bool IsCurrentRevision { get; set; } = true;
        public bool Deleted { get; set; }
        public eType SubmittalType { get; set; }
        public string CreatedByEmpNo { get; set; } = "";
        public string CreatedByCompany { get; set; } = "";
        public bool Closed { get; set; }
        public eStatus VelromexStatus { get; set; }
        public eStatus ConsultantStatus { get; set; }
        public string LastModifiedBy { get; set; } = "";
        public DateTime LastModifiedDate { get; set; } = new DateTime(1900, 1, 1);
        public string SectionNumber { get; set; } = "";
        /// <summary>
        /// Zero or less adds no split suffix to the spec reference.
        /// </summary>
        public int Split { get; set; } = 0;
        public bool ReadyForBIM { get; set; }
        public string ReceivedFromCompanyName { get; set; } = "";
        public int SubmittalNumber { get; set; } = 0;

        /// <summary>
        /// Set by GetFromAPI to the local time of the fetch that stored this row.
        /// </summary>
        public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);

        [Ignore]
        public string ConsultantShortStatus { get {
                return GetShortConsultantStatus();
            } }
        [Ignore]
        public string SubmittalDisplayNumber { get { return GetSpecReference(); } }
        [Ignore]
        public string SubmittalTypeText
        {
            get
            {
                // Unassigned gives an empty string. Other types pass their enum name, such as
                // Shop_Drawings, to ConvertEnumToFriendlyText.
                return SubmittalType <= eType.Unassigned ? "" : ConvertEnumToFriendlyText(SubmittalType.ToString());
            }
        }
        [Ignore]
        public string VelromexStatusText
        {
            get
            {
                return ConvertEnumToFriendlyText(VelromexStatus.ToString());
            }
        }
        [Ignore]
        public string PriorityText
        {
            get
            {
                // Unsent and open gives "To be Submitted", and unsent and closed gives "N/A". Once
                // sent, an open revision gets the urgency wrapped in an HTML colour span, while a
                // closed one gets plain text; for example, HIGH while open returns the red span.
                return SentDate.Year <= 1900 ? !Closed ? "To be Submitted" : "N/A" : GetUrgencyText(Urgency, !Closed);
            }
        }
        [Ignore]
        public string ReceivedDueText
        {
            get
            {
                // Unset and open gives an empty string, unset and closed gives "N/A", and
                // otherwise the date is returned as yyyy-MM-dd. The other date texts below follow
                // the same pattern.
                return ReceivedDueDate.Year <= 1900 ? !Closed ? "" : "N/A" : ReceivedDueDate.ToString("yyyy-MM-dd");
            }
        }
        [Ignore]
        public Xamarin.Forms.Color ReceivedDueTextColor
        {
            get
            {
                // Red while the revision is open, nothing has been received and the due date is
                // before now. An unset due date of 1900 is always before now, so an open,
                // unreceived revision without a due date also shows red.
                return (Closed == false & ReceivedDate.Year == 1900 && ReceivedDueDate < DateTime.Now)
                    ? Xamarin.Forms.Color.FromHex("#FF0000") : Xamarin.Forms.Color.FromHex("#606060");
            }
        }
        [Ignore]
        public string ReceivedDateText
        {
            get
            {
                return ReceivedDate.Year <= 1900 ? !Closed ? "" : "N/A" : ReceivedDate.ToString("yyyy-MM-dd");
            }
        }
        [Ignore]
        public Xamarin.Forms.Color ReceivedDateTextColor
        {
            get
            {
                // Red when open and received after the due date. For example, a receipt on 2 March
                // against a 1 March due date shows red. A set receipt against an unset 1900 due
                // date also counts as later.
                return (Closed == false & ReceivedDate > ReceivedDueDate) ? Xamarin.Forms.Color.FromHex("#FF0000") : Xamarin.Forms.Color.FromHex("#606060");
            }
        }
        [Ignore]
        public string SubmittedDateText
        {
            get
            {
                return SentDate.Year <= 1900 ? !Closed ? "" : "N/A" : SentDate.ToString("yyyy-MM-dd");
            }
        }
        [Ignore]
        public string SubmittedDateListText
        {
            get
            {
                // The list variants add a prefix, and the nested test gives the same result as the
                // plain text: "N/A" when closed and unset, empty when open and unset.
                return "Sub: " + (SentDate.Year <= 1900 ? Closed ? "N/A" : "" : SentDate.ToString("yyyy-MM-dd"));
            }
        }
        [Ignore]
        public string ReturnedDueText
        {
            get
            {
                return ReturnedDueDate.Year <= 1900 ? !Closed ? "" : "N/A" : ReturnedDueDate.ToString("yyyy-MM-dd");
            }
        }
        [Ignore]
        public string ReturnedDueListText
        {
            get
            {
                return "Due: " + (ReturnedDueDate.Year <= 1900 ? Closed ? "N/A" : "" : ReturnedDueDate.ToString("yyyy-MM-dd"));
            }
        }
        [Ignore]
        public Xamarin.Forms.Color ReturnedDueTextColor
        {
            get
            {
                // Same overdue rule as ReceivedDueTextColor, applied to the return dates.
                return (Closed == false && ReturnedDate.Year == 1900 & ReturnedDueDate < DateTime.Now) ? Xamarin.Forms.Color.FromHex("#FF0000") : Xamarin.Forms.Color.FromHex("#606060");
            }
        }
        [Ignore]
        public string ReturnedDateText
        {
            get
            {
                return ReturnedDate.Year <= 1900 ? !Closed ? "" : "N/A" : ReturnedDate.ToString("yyyy-MM-dd");
            }
        }
        [Ignore]
        public string ReturnedDateListText
        {
            get
            {
                return "Ret: " + (ReturnedDate.Year <= 1900 ? Closed ? "N/A" : "" : ReturnedDate.ToString("yyyy-MM-dd"));
            }
        }
        [Ignore]
        public Xamarin.Forms.Color ReturnedDateTextColor
        {
            get
            {
                // Red when open and returned after the return due date, including a return against
                // an unset 1900 due date.
                return (Closed == false & ReturnedDate > ReturnedDueDate) ? Xamarin.Forms.Color.FromHex("#FF0000") : Xamarin.Forms.Color.FromHex("#606060");
            }
        }
        [Ignore]
        public string CollectionViewBackgroundColor { get; set; } = "White";

        [Ignore]
        public CFileAttachment DocumentAttachment { get; set; } = new CFileAttachment();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscriber, nothing is raised. The empty default name also signals that all
        /// properties changed.
        /// </summary>
        protected void RaisePropertyChanged(String propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void TriggerAllPropertiesChanged()
        {
            try
            {
                // Null means all properties changed. Any exception, including the one raised when
                // no handler is subscribed, is swallowed.
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(null));

            }
            catch (Exception Ex)
            {
            }
        }

        // Methods

        /// <summary>
        /// Gets the submittal revisions for the given search criteria
        /// </summary>
        /// <param name="Criteria"></param>
        /// <returns></returns>
        public static List<CSubmittalRevision> GetFromStorage(CSubmittalSearchCriteria Criteria)
        {
            List<CSubmittalRevision> SubmittalRevisions = new List<CSubmittalRevision>();

            // Creating the table first means a fresh database returns an empty list instead of
            // failing on a missing table.
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            DatabaseConnection.CreateTable<CSubmittalRevision>();

            // The whole table is loaded and every filter below runs in memory.
            SubmittalRevisions = DatabaseConnection.Table<CSubmittalRevision>().ToList();

            // Each filter applies only when its criterion is positive or non-empty, and the
            // filters combine. For example, SubmittalID 12 with Job "A" keeps only rows matching
            // both.
            if (Criteria.SQLiteID > 0)
            {
                SubmittalRevisions.RemoveAll(t => t.SQLiteID != Criteria.SQLiteID);
            }

            if (Criteria.SubmittalRevisionID > 0)
            {
                SubmittalRevisions.RemoveAll(t => t.SubmittalRevisionID != Criteria.SubmittalRevisionID);
            }

            if (Criteria.SubmittalID > 0)
            {
                SubmittalRevisions.RemoveAll(t => t.SubmittalID != Criteria.SubmittalID);
            }

            // Criteria and its Job must be non-null, because Job.Length is read directly.
            if (Criteria.Job.Length > 0)
            {
                SubmittalRevisions.RemoveAll(t => t.Job != Criteria.Job);
            }

            //return the resultant list as an empty list if no object could be found
            return SubmittalRevisions;
        }

        /// <summary>
        /// Pulls the submittals for a job using the API
        /// </summary>
        /// <param name="Job"></param>
        /// <param name="TimeoutLimit"></param>
        /// <returns></returns>
        public async static Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();

            // Ensures the table exists before the delete and insert further down run against it.
            DatabaseConnection.CreateTable<CSubmittalRevision>();

            // If an exception occurs before the API answers, this NotFound response is what the
            // caller receives.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            string URL = ControllerURL + "GetSubmittals";

            List<CSubmittalRevision> SubmittalRevisions = new List<CSubmittalRevision>();

            try
            {
                CRequestParameters Params = new CRequestParameters
                {
                    RequestURL = URL, 
                    UriParameterNames = new List<string>{ "Job" },
                    UriParameterValues = new List<string> { Job }
                };

                // The request uses a timeout only when the caller supplies one.
                if(TimeoutLimit != null)
                {
                    Params.UseTimeout = true;
                    Params.Timeout = (TimeSpan)TimeoutLimit;
                }

                ResponseMessage = await new CRequests().GetDataFromApi(Params);

                // A failed status returns early, leaving the job's local rows untouched.
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }

                // The body is expected to be a JSON array of revisions whose property names match
                // this class.
                SubmittalRevisions = JsonConvert.DeserializeObject<List<CSubmittalRevision>>(await ResponseMessage.Content.ReadAsStringAsync());

                // Every fetched row gets the same local fetch time, so rows from one call can be
                // told apart from older ones.
                SubmittalRevisions.ForEach(t => t.LastAPIFetchDate = DateTime.Now);

                //remove existing submittals for this job if any are retrieved
                DatabaseConnection.Table<CSubmittalRevision>().Delete(t => t.Job == Job);

                // Because the delete above has removed all of this job's rows, revisions the
                // server no longer returns disappear locally. Passing true runs the insert in one
                // transaction.
                DatabaseConnection.InsertOrReplaceAll(SubmittalRevisions, true);

            }
            catch (Exception Ex)
            {
                // The exception is reported to Raygun and not rethrown. The response returned is
                // the last one assigned, so the caller may see a success status even when parsing
                // or storage failed.
                RaygunClient.Current.Send(Ex);
            }

            return ResponseMessage;
        }

        public string GetShortConsultantStatus()
        {
            return GetShortStatus(ConsultantStatus);
        }

        public string GetShortVelromexStatus()
        {
            return GetShortStatus(VelromexStatus);
        } 

        /// <summary>
        /// For example, Revise_and_Resubmit gives "RAR" and Not_Set gives an empty string.
        /// </summary>
        public static string GetShortStatus(eStatus Status)
        {
            switch (Status)
            {
                case eStatus.Not_Reviewed:
                    return "NR";
                case eStatus.For_Information:
                    return "FI";
                case eStatus.Not_Set:
                    return "";
                case eStatus.Rejected:
                    return "REJ";
                case eStatus.Reviewed_as_Submitted:
                    return "RAS";
                case eStatus.Reviewed_as_Noted:
                    return "RAN";
                case eStatus.Revise_and_Resubmit:
                    return "RAR";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Gets the Urgency Text for presentation
        /// </summary>
        /// <param name="RevisionUrgency"></param>
        /// <param name="Colour"></param>
        /// <returns></returns>
        public static string GetUrgencyText(eUrgency RevisionUrgency, bool Colour = true)
        {
            // Colour selects HTML span markup or plain text. PriorityText passes true only for
            // open revisions.
            switch (RevisionUrgency)
            {
                case eUrgency.LOW:
                    return Colour ? "<span style=\"color: #FFCC00;\">Low</span>" : "Low";
                case eUrgency.MEDIUM:
                    return Colour ? "<span style=\"color: Chocolate;\">Medium</span>" : "Medium";
                case eUrgency.HIGH:
                    return Colour ? "<span style=\"color: Red;\">High</span>" : "High";
                default:
                    return "XXX - Unknown - XXX";
            }
        }
        
        public string GetSpecReference()
        {
            // For example, SectionNumber "0500", SubmittalNumber 7, Revision 2 and Split 0 give
            // "0500-007-02". Split 1 gives "0500-007-02.1".
            return SectionNumber + "-" + SubmittalNumber.ToString("D3") + "-" + Revision.ToString("D2") +
                (Split > 0 ? "." + Split.ToString() : "");
        }

    }


}
