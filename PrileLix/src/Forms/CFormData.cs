/*
 * Holds one saved answer to a form field as a row of the SQLite table tFormData. A CFormField
 * keeps one of these in FieldValue and copies the user's choices into it. CFormField.SaveValue
 * inserts the row first when SQLiteID is null, so that attachments can use the new id. It then
 * sets FormID and FieldID and writes the row again with InsertOrReplace. Attachments point back to
 * this row through RecordID, which is DataID when it is above zero and SQLiteID otherwise.
 */
using System;
using System.Collections.Generic;
using SQLite;
using PrileLix.Utility;
using System.ComponentModel;
using PrileLix.Contacts;

namespace PrileLix.Forms
{
    [Table("tFormData")]
    public class CFormData : INotifyPropertyChanged
    {
        #region fields

        //form
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int? SQLiteID { get; set; } = null; //required

        /// <summary>
        /// When DataID is above zero, SaveValue uses it as the attachments' RecordID; otherwise it
        /// uses SQLiteID.
        /// </summary>
        [Unique]
        public int? DataID { get; set; } = null; //keep
        /// <summary>
        /// SaveValue fills this with the form's FormID when that is above zero, and with the form's
        /// SQLiteID otherwise, so it can hold either kind of id.
        /// </summary>
        public int FormID { get; set; } //required.  can be empty if unsaved.
        public int FieldID { get; set; } //required

        public bool Deleted { get; set; } //required
        
        public string FilePreviewPath { get; set; } = "";

        #region fields for each question type
        /// <summary>
        /// Only ValueInt and ValueInt2 raise PropertyChanged when set; the other values need
        /// TriggerAllPropertiesChanged to refresh bound views.
        /// </summary>
        [Ignore]
        private int? valueInt { get; set; } = null;
        /// <summary>
        /// For contact and equipment drop-downs with an external option, -1 marks the external
        /// choice. For hazard assessments, SaveValue clears this and ValueInt2 when ValueText and
        /// ValueText2 are both blank.
        /// </summary>
        public int? ValueInt //keep
        {
            get { return valueInt; }
            set { valueInt = value;  RaisePropertyChanged("ValueInt"); }
        }

        [Ignore]
        private int? valueInt2 { get; set; } = null;
        public int? ValueInt2 //keep
        {
            get { return valueInt2; }
            set { valueInt2 = value;  RaisePropertyChanged("ValueInt2"); }
        }
        public string ValueVarChar { get; set; } //keep

        public string ValueText { get; set; } //keep
        public string ValueText2 { get; set; } //keep

        /// <summary>
        /// For signatures, a year after 1900 counts as signed; otherwise SaveValue deletes the
        /// attachments and clears the values.
        /// </summary>
        public DateTime? ValueDate { get; set; } //keep

        #endregion

        public string Comments { get; set; } //keep

        /// <summary>
        /// SIGN_LATER and SKIPPED let a mandatory on-submit signature pass CheckIfMandatoryFilled
        /// without a date.
        /// </summary>
        public enum eSignatureStatus { NONE = 0, SIGN_LATER = 5, SIGNED = 50, SKIPPED = 90 }
        public eSignatureStatus SignatureStatus { get; set; } //keep

        public enum eSignatureType { NONE = 0, APP = 1, DIGITAL = 2, WET = 3 }
        
        public eSignatureType SignatureType { get; set; } //keep

        //never saved fields
        [Ignore]
        public List<CFileAttachment> AttachmentFiles { get; set; } = null; //never saved

        public int? SelectedAttachmentIndex { get; set; } = null; //used only for UI.

        /// <summary>
        /// Not stored: SaveValue and SetValuesFromSelectedDropDown copy its ids and text into the
        /// stored value columns, and a null option clears them.
        /// </summary>
        [Ignore]
        public CFormFieldDropDownOption SelectedDropDownOption { get; set; } = null; //never saved

        [Ignore]
        public CContact SelectedContact { get; set; } = null; //never saved

        [Ignore]
        public bool IsExternalSelected
        {
            get
            {
                return false;
            }
        }

        [Ignore]
        public bool IsSignatureStatusNone { get { return SignatureStatus == eSignatureStatus.NONE; } }

        [Ignore]
        public bool IsSignatureStatusSignLater { get { return SignatureStatus == eSignatureStatus.SIGN_LATER; } }

        [Ignore]
        public bool IsSignatureStatusSkipped { get { return SignatureStatus == eSignatureStatus.SKIPPED; } }

        #endregion

        #region events

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void TriggerAllPropertiesChanged()
        {
            // A null property name tells listeners that all properties changed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

        }

        #endregion

        #region methods
        public CFormData()
        {
        }


        #endregion

    }
}
