/*
 * Holds one answer to an RFI as a row of a local SQLite table, with extra read-only strings built
 * from the stored fields for display. Members marked Ignore are not stored as columns.
 * GetFromStorage makes sure the table exists and then loads every row. TriggerAllPropertiesChanged
 * tells bound views to re-read all properties at once.
 */
using FFImageLoading.Work;
using PrileLix.Utility;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace PrileLix.RFIs
{
    [Table("tRFIAnswers")]
    
    public class CRFIAnswer: INotifyPropertyChanged
    {
        /// <summary>
        /// Local row key that SQLite generates. It is separate from AnswerID.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int? SQLiteID { get; set; }

        /// <summary>
        /// Two rows with the same non-null AnswerID cannot both be stored.
        /// </summary>
        [Unique]
        public int? AnswerID { get; set; }
        public int AnswerNumber { get; set; }
        public int RFIID { get; set; }
        public int ForwardedToContactID { get; set; }
        public int ForwardedToCompanyID { get; set; }
        public int AnsweredByContactID { get; set; }
        public int AnsweredByCompanyID { get; set; }
        public bool IsOfficial { get; set; }

        public string AnswerText { get; set; } = "";
        /// <summary>
        /// A date of 1900-01-01 means "no date"; the text properties below return an empty string
        /// for it.
        /// </summary>
        public DateTime AnsweredDate { get; set; } = new DateTime(1900,1,1);
        public DateTime ReturnedDate { get; set; } = new DateTime(1900, 1, 1);
        public string ForwardedToContactName { get; set; } = "";
        public string ForwardedToJobTitle { get; set; } = "";
        public string ForwardedToCompanyName { get; set; } = "";
        public string AnsweredByContactName { get; set; } = "";
        public string AnsweredByJobTitle { get; set; } = "";
        public string AnsweredByCompanyName { get; set; } = "";
        public DateTime ForwardedDate { get; set; } = new DateTime(1900, 1, 1);
        public int Deleted { get; set; }

        [Ignore]
        public string RespondedByText
        {
            get
            { 
                // Contact "X" with company "Y" gives "X (Y)". If there is no contact name, the
                // result is empty even when a company is set.
                return AnsweredByContactName.Length > 0 ? AnsweredByContactName + " (" + AnsweredByCompanyName + ")" : "";
            }
        }

        [Ignore]
        public string ResponseDateText
        {
            get
            {
                // An answer dated 2023-05-04 shows as "2023-05-04"; the default 1900 date shows as
                // an empty string.
                return AnsweredDate.Year > 1900 ? AnsweredDate.ToString("yyyy-MM-dd") : "";
            }
        }

        [Ignore]
        public string ForwardedToText
        {
            get
            {
                return ForwardedToContactName.Length > 0 ? ForwardedToContactName + " (" + ForwardedToCompanyName + ")" : "";
            }
        }

        [Ignore]
        public string ForwardedDateText
        {
            get
            {
                return ForwardedDate.Year > 1990 ? ForwardedDate.ToString("yyyy-MM-dd") : "";
            }
        }

        [Ignore]
        public string ReturnedDateText
        {
            get
            {
                return ReturnedDate.Year > 1990 ? ReturnedDate.ToString("yyyy-MM-dd") : "";
            }
        }

        [Ignore]
        public string ResponseNumberText
        {
            get
            {
                // An AnswerNumber of 3 gives "Response 3".
                return "Response " + AnswerNumber.ToString();
            }
        }

        [Ignore]
        public string OfficialResponseText
        {
            get
            {
                return IsOfficial ? "(Office Response)" : "";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                // A null property name means every property has changed. The catch also hides any
                // exception thrown by the handlers themselves.
                PropertyChanged(this, new PropertyChangedEventArgs(null));    // Trigger change on all properties.
            } catch (Exception)
            {
                // PropertyChanged could be null, and that is fine.
            }

        }

        /// <summary>
        /// Not stored, so each instance, including each row loaded from storage, starts with a new
        /// empty attachment.
        /// </summary>
        [Ignore]
        public CFileAttachment DocumentAttachment { get; set; } = new CFileAttachment();

        public static List<CRFIAnswer> GetFromStorage()
        {
            var db = CSQLite.GetSQLiteConnectionObject();
            // Creating the table first means a read before any insert returns an empty list
            // instead of failing.
            db.CreateTable<CRFIAnswer>();

            // Returns every row, including rows whose Deleted field is set.
            return db.Table<CRFIAnswer>().ToList();
        }

    }
}
