/*
 * Holds one submittal as a row of the local SQLite table tSubmittals, with SQLite-net attributes
 * mapping its properties to columns. Details for the four parties (received from, sent to,
 * returned by and forwarded to) are stored flat as contact ID, name, job title and company fields.
 * Status and urgency reuse the enums declared in CSubmittalRevision. The setters are plain
 * auto-properties and raise no change events, so bound views refresh only when
 * TriggerAllPropertiesChanged is called.
 */
using PrileLix.Utility;
using Newtonsoft.Json;
using SQLite;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using static PrileLix.Utility.CFunctions;

namespace PrileLix.Submittals
{
    [Table("tSubmittals")]
    public class CSubmittal : INotifyPropertyChanged
    {
        private static readonly string ControllerURL = Settings.API_URL + "Submittals/";

        //variables
        [PrimaryKey, AutoIncrement, Column("_id")] public int? SQLiteID { get; set; }
        /// <summary>
        /// The unique index allows at most one local row per non-null SubmittalID. SQLite does not
        /// treat nulls as equal, so several rows may still hold null here.
        /// </summary>
        [Unique] public int? SubmittalID { get; set; }
        public bool Deleted { get; set; }
        public int SectionID { get; set; }
        public string Job { get; set; } = "";
        public string SectionNumber { get; set; } = "";
        public int SubmittalNumber { get; set; }
        public eType Type { get; set; }
        public enum eType
        {
            Unassigned,
            Sample,
            Product_Data,
            Shop_Drawings,
            Closeout_Documentation,
            Mockup,
            Plan,
            Calibration_Data,
            Test_Results,
            Schedule,
            BIM
        };
        public int ReceivedFromContactID { get; set; }
        public string ReceivedFromContactName { get; set; } = "";
        public string ReceivedFromJobTitle { get; set; } = "";
        public int ReceivedFromCompanyID { get; set; }
        public string ReceivedFromCompanyName { get; set; } = "";
        public int SentToContactID { get; set; }
        public string SentToContactName { get; set; } = "";
        public string SentToJobTitle { get; set; } = "";
        public int SentToCompanyID { get; set; }
        public string SentToCompanyName { get; set; } = "";
        public int ReturnedByContactID { get; set; }
        public string ReturnedByContactName { get; set; } = "";
        public string ReturnedByJobTitle { get; set; } = "";
        public int ReturnedByCompanyID { get; set; }
        public string ReturnedByCompanyName { get; set; } = "";
        public int ForwardedToContactID { get; set; }
        public string ForwardedToContactName { get; set; } = "";
        public string ForwardedToJobTitle { get; set; } = "";
        public int ForwardedToCompanyID { get; set; }
        public string ForwardedToCompanyName { get; set; } = "";
        public string ReviewedByCompany { get; set; } = "";
        public string ReviewedByEmpNo { get; set; } = "";
        public int CurrentRevisionID { get; set; }
        /// <summary>
        /// Defaults to MEDIUM, the same default that CSubmittalRevision uses.
        /// </summary>
        public CSubmittalRevision.eUrgency Urgency { get; set; } = CSubmittalRevision.eUrgency.MEDIUM;
        /// <summary>
        /// 1 January 1900 marks "no date", matching the unset value of CSubmittalRevision's date
        /// fields.
        /// </summary>
        public DateTime SubmittedDate { get; set; } = new DateTime(1900, 1, 1);
        public CSubmittalRevision.eStatus CurrentVelromexStatus { get; set; }
        public CSubmittalRevision.eStatus CurrentConsultantStatus { get; set; }
        public string CurrentDescription { get; set; } = "";
        public bool CurrentClosed { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void TriggerAllPropertiesChanged()
        {
            try
            {
                // A null property name tells listeners that every property changed. Any exception
                // from the call is discarded, including the one raised when no handler is
                // subscribed.
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(null));

            }
            catch (Exception Ex)
            {
            }
        }




    }
}
