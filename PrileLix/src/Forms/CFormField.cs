using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using PrileLix.Utility;
using System.ComponentModel;

namespace PrileLix.Forms
{
    [Table("tFormFields")]
    public class CFormField : INotifyPropertyChanged
    {
        #region fields

        //db fields
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int? SQLiteID { get; set; } = null; //required
        public int FieldID { get; set; } //required, maps to tFormTemplateFields.FieldID
        public int SectionID { get; set; } //required, maps to tFormTemplateSection.SectionID
        public int TemplateID { get; set; } //required, maps to tFormTemplate.TemplateID

        /// <summary>
        /// These numbers are stored in the table and must not change. Subtype numbers carry the
        /// type number as a prefix: TOGGLE_2 is 21 and its subtypes are 211 to 214, SIGNATURE is 81
        /// with 811 to 819, and DROP_DOWN is 7 with 71 to 78.
        /// </summary>
        public enum eFieldType {
            TEXT_ONLY = 1,
            TEXTBOX = 2,
            HEADING = 3,
            CHECKBOX = 4,
            TEXTAREA = 5,
            DATE = 6,
            DROP_DOWN = 7,
            ACTION_ITEM = 8,
            MEDIA = 9,
            HAZARD_ASSESSMENT = 10,
            TOGGLE_2 = 21,
            TOGGLE_3 = 22,
            TOGGLE_4 = 23,
            ATTACHMENT = 31,
            SIGNATURE = 81
        }
        public enum eFieldSubType {
            NONE = 0,
            TEXTBOX_LOCATION = 2001,
            TEXTBOX_FORM_NUMBER = 2002,
            DROP_DOWN_CUSTOM = 71, //drop-down custom defined options
            DROP_DOWN_JOB = 72, //dropdiwn with custom job numbers
            DROP_DOWN_EMPLOYEE = 73,
            DROP_DOWN_EQUIPMENT = 74,
            DROP_DOWN_EMPLOYEE_WITH_EXTERNAL = 75,
            DROP_DOWN_EQUIPMENT_WITH_EXTERNAL = 76,
            DROP_DOWN_ADDRESS_BOOK = 77,
            DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL = 78,
            TOGGLE_2_ACCEPTED_REJECTED = 211,
            TOGGLE_2_YES_NO = 212,
            TOGGLE_2_COMPLETE_INCOMPLETE = 213,
            TOGGLE_2_RIGHT_LEFT = 214,
            TOGGLE_3_SAFE_NOTSAFE_NA = 221,
            TOGGLE_3_HIGH_MEDIUM_LOW = 222,
            TOGGLE_3_NA_YES_NO = 223,
            TOGGLE_4_NA_SAFE_WARN_NS = 231,
            SIGNATURE_ON_SUBMIT_WORKER = 811, //uses employee login as signature
            SIGNATURE_ON_SUBMIT_SUPERVISOR = 812,
            SIGNATURE_ON_SUBMIT_CLIENT = 813,
            SIGNATURE_ON_SUBMIT_CONTRACTOR = 814,
            SIGNATURE_ON_SUBMIT_SUBCONTRACTOR = 817,
            SIGNATURE_CUSTOM_EMAIL = 815, //want to create email fields later.  for now, just create signature box via the Placeholder Text field.
            SIGNATURE_JOB_PM = 816,
            SIGNATURE_SELECTION = 819
        }
        public eFieldSubType FieldSubType { get; set; } //keep
        public bool Deleted { get; set; } //required

        //this visibility is caused by display logic flags / project parameters set in field properties.
        //code in CForm will set this flag. This allows for faster performance, as this flag is checked once.
        public bool Visible { get; set; } = true; //expected for display logic.

        public int ColumnNumber { get; set; } //keep
        public int DisplayOrder { get; set; } //keep
        [Ignore]
        public double FixedDisplayOrder
        {
            get {
                // Places tailboard fields between display slots. For example, DisplayOrder 4 and
                // TailboardDisplayOrder 3 give 4.3. This stays below the next slot only while
                // TailboardDisplayOrder is 0 to 9.
                return DisplayOrder + (TailboardDisplayOrder / 10.0);
            }
        }
        [Ignore]
        public int TailboardDisplayOrder { get; set; } = 0; //keep

        
        public eFieldType FieldType { get; set; } = eFieldType.TEXTBOX; //required
        public string FieldName { get; set; } = "";  //keep
        public string HelpText { get; set; } = ""; //keep

        public int QuestionColumns { get; set; } = 6;  //keep
        public int HeightInRows { get; set; } = 3;  //keep

        [Ignore]
        private bool isNotFilled { get; set; } = false;
        [Ignore]
        public bool IsNotFilled //required to determin if any mandatory field is not yet filled
        {
            get { return isNotFilled; }
            set { isNotFilled = value;  RaisePropertyChanged("IsNotFilled"); }
        }

        public bool Mandatory { get; set; } = true; //keep

        public bool PrefillDate { get; set; } = true; //keep
        public bool PrefillTime { get; set; } = true; //keep
        public bool PrefillName { get; set; } = true; //keep
        public bool PrefillNameButtonInSignature { get; set; } = true; //keep

        [Ignore]
        private string customHeader { get; set; } = "";  //used to populate header via call to Form.GetFormattedEmailText
        [Ignore]
        public string CustomHeader //required, used for headings, to customize blank headers based on formatted email. automatically raises event to refresh header UI.
        {
            get { return customHeader; }
            set { customHeader = value;  RaisePropertyChanged("CustomHeader"); }
        }

        [Ignore]
        private string customStatus { get; set; } = "";
        [Ignore]
        public string CustomStatus //required, used for headings, to customize blank headers based on formatted email. automatically raises event to refresh header UI.
        {
            get { return customStatus; }
            set { customStatus = value;  RaisePropertyChanged("CustomStatus"); }
        }


        public string PlaceholderText { get; set; } = ""; //keep

        [Ignore]
        public bool DisplaySignatureStatusSelector
        {
            get {
                // Worker signatures show no status selector.
                if(FieldSubType == eFieldSubType.SIGNATURE_ON_SUBMIT_WORKER) { return false; }
                return true;
            }
        }

        [Ignore]
        public string ExternalDropDownPlaceholder
        {
            get {
                if(FieldSubType == eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL) { return "Type equipment description here"; }
                if(FieldSubType == eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL) { return "Type external name here"; }
                return "";
            }
        }

        [Ignore]
        public List<CFormFieldDropDownOption> DropDownOptions { get; set; } = new List<CFormFieldDropDownOption>(); //drop-down custom defined options, never really saved we download these from server

        [Ignore]
        public List<CFileAttachment> Files { get; set; } = new List<CFileAttachment>(); //? files from template?

        public bool EnableAddressBookInSignature { get; set; } //keep

        /// <summary>
        /// This never starts null, so SaveValue can always insert it.
        /// </summary>
        [Ignore]
        public CFormData FieldValue { get; set; } = new CFormData(); //contains user answer to question / entered data

        [Ignore]
        public CFileAttachment MediaFile { get; set; } = new CFileAttachment(); //image for media items (from cached images table)
        public bool IsMediaSelectable { get; set; } //keep used for content library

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

        #endregion

        #region methods
        /// <summary>
        /// Order matters. The insert gives FieldValue its autoincrement SQLiteID, which unsynced
        /// attachments use as RecordID. The final InsertOrReplace then rewrites that same row.
        /// FormBeingSaved must have FormID above zero or a non-null SQLiteID, or the FormID step
        /// throws.
        /// </summary>
        public void SaveValue(CForm FormBeingSaved, List<CFileAttachment> AllAttachmentFiles = null)
        {
            var db = CSQLite.GetSQLiteConnectionObject();

            // CreateTable makes sure both tables exist before they are read or written.
            db.CreateTable<CFormData>();
            db.CreateTable<CFileAttachment>();

           

            // sqlite-net's Insert writes the new autoincrement key back into SQLiteID. Skipping
            // this step would make SQLiteID.Value throw further down.
            if( FieldValue.SQLiteID == null)
            {
                db.Insert(FieldValue);
            }

            if(AllAttachmentFiles == null)
            {
                // Callers that save many fields can pass one preloaded list, so the attachments
                // table is not read again for every field.
                AllAttachmentFiles = db.Table<CFileAttachment>().ToList(); //load all attachments
            }

            switch (FieldType)
            {
                case eFieldType.HAZARD_ASSESSMENT:
                    

                    // Risk level and control are kept only while the activity or the comment has
                    // text.
                    if (string.IsNullOrWhiteSpace(FieldValue.ValueText) && string.IsNullOrWhiteSpace(FieldValue.ValueText2)) //if ac activity and comment both are empty, do not save risk level and control
                    {
                        FieldValue.ValueInt = null;
                        FieldValue.ValueInt2 = null;
                    }
                    break;
                case eFieldType.ACTION_ITEM:

                    if (FieldValue.SelectedDropDownOption == null)
                    {
                        FieldValue.ValueInt = null;
                        FieldValue.ValueVarChar = null;
                    }
                    else
                    {
                        // Only the employee username is copied from the option. ValueInt is left
                        // as it already stands.
                        FieldValue.ValueVarChar = FieldValue.SelectedDropDownOption.EmpNo; //value int already saved, but we need employee username too
                    }

                    break;
                case eFieldType.DROP_DOWN:
                    SetValuesFromSelectedDropDown();
                    break;
                case eFieldType.ATTACHMENT:

                    List<CFileAttachment> existingAttachmentsForField = new List<CFileAttachment>();

                    #region load all existing attachments for this question

                    //load all existing attachments for this question, and delete all attachments that are present in original files but not any more
                    if (FieldValue.DataID > 0)
                    {
                        existingAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.DataID).ToList();
                    }
                    else
                    {
                        existingAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.SQLiteID).ToList();
                    }

                    #endregion
                    #region save all new or updated attachments

                    if(FieldValue.AttachmentFiles == null)
                    {
                        FieldValue.AttachmentFiles = new List<CFileAttachment>();
                    }

                    //save newly added attachments.
                    foreach (var file in FieldValue.AttachmentFiles)
                    {
                        if (FieldValue.DataID > 0) //attachment belongs to a form that was saved before
                        {
                            file.RecordID = FieldValue.DataID.Value;
                        }
                        else //attachment belongs to a form that is saved for the first-time only
                        {
                            file.RecordID = FieldValue.SQLiteID.Value;
                        }

                        db.InsertOrReplace(file);
                    }

                    #endregion
                    #region delete all attachments that are deleted from file (cached image)

                    //delete all files that are not present in current AttachmentFiles
                    foreach (var file in existingAttachmentsForField.Where(t => !FieldValue.AttachmentFiles.Exists(x => x.GetCachedFilePath() == t.GetCachedFilePath())))
                    {
                        if (file.DeleteCachedFile())
                        {
                            db.Delete(file);
                        }
                    }

                    #endregion

                    break;
                case eFieldType.SIGNATURE:

                    List<CFileAttachment> existingSignatureAttachmentsForField = new List<CFileAttachment>();

                    // A signature counts as present only when ValueDate is after 1900. Both null
                    // and 1900-01-01 mean that nothing was signed.
                    if (FieldValue.ValueDate != null && FieldValue.ValueDate.GetValueOrDefault(new DateTime(1900,1,1)).Year > 1900)
                    {

                        #region attachments - load all existing attachments for this question

                        //load all existing attachments for this question, and delete all attachments that are present in original files but not any more
                        if (FieldValue.DataID > 0)
                        {
                            existingSignatureAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.DataID).ToList();
                        }
                        else
                        {
                            existingSignatureAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.SQLiteID).ToList();
                        }

                        #endregion
                        #region attachments - save all new or updated attachments

                        if (FieldValue.AttachmentFiles == null)
                        {
                            FieldValue.AttachmentFiles = new List<CFileAttachment>();
                        }

                        //save newly added attachments.
                        foreach (var file in FieldValue.AttachmentFiles)
                        {
                            if (FieldValue.DataID > 0) //attachment belongs to a form that was saved before
                            {
                                file.RecordID = FieldValue.DataID.Value;
                            }
                            else //attachment belongs to a form that is saved for the first-time only
                            {
                                file.RecordID = FieldValue.SQLiteID.Value;
                            }

                            db.InsertOrReplace(file);
                        }

                        #endregion
                        #region attachments - delete all attachments that are deleted from file (cached image)

                        //delete all files that are not present in current AttachmentFiles
                        foreach (var file in existingSignatureAttachmentsForField.Where(t => !FieldValue.AttachmentFiles.Exists(x => x.GetCachedFilePath() == t.GetCachedFilePath())))
                        {
                            if (file.DeleteCachedFile())
                            {
                                db.Delete(file);
                            }
                        }

                        #endregion
                    }
                    else
                    {
                        #region attachments - load all existing attachments for this question

                        //load all existing attachments for this question, and delete all attachments that are present in original files but not any more
                        if (FieldValue.DataID > 0)
                        {
                            existingSignatureAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.DataID).ToList();
                        }
                        else
                        {
                            existingSignatureAttachmentsForField = AllAttachmentFiles.Where(t => t.RecordID == FieldValue.SQLiteID).ToList();
                        }

                        #endregion
                        #region attachments - delete all attachments as no signature is there now

                        //delete all files that are not present in current AttachmentFiles
                        foreach (var file in existingSignatureAttachmentsForField)
                        {
                            if (file.DeleteCachedFile())
                            {
                                db.Delete(file);
                            }
                        }

                        #endregion
                        #region set all values to null so that it will not be synced

                        FieldValue.ValueInt = null;
                        FieldValue.ValueInt2 = null;
                        FieldValue.ValueVarChar = null;
                        FieldValue.ValueText = null;
                        FieldValue.ValueDate = null;
                        #endregion
                    }

                    // This step runs after either branch above, so for SIGNATURE_SELECTION the
                    // chosen option's Username and Text take the place of what was just cleared.
                    // ValueInt always ends up null here.
                    if (FieldSubType == eFieldSubType.SIGNATURE_SELECTION)
                    {
                        if (FieldValue.SelectedDropDownOption == null)
                        {
                            FieldValue.ValueInt = null;
                            FieldValue.ValueVarChar = null;
                            FieldValue.ValueText = null;
                        }
                        else
                        {
                            FieldValue.ValueInt = null;
                            FieldValue.ValueVarChar = FieldValue.SelectedDropDownOption.Username;
                            FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text;
                        }
                    }

                    break;
                case eFieldType.MEDIA:
                    break;
            }

            //set form id if needed
            if (FormBeingSaved.FormID > 0) //save syned data id, if synced
            {
                FieldValue.FormID = FormBeingSaved.FormID.Value;
            }
            else //save local data id, to update table columns
            {
                FieldValue.FormID = FormBeingSaved.SQLiteID.Value;
            }
            FieldValue.FieldID = FieldID;

            db.InsertOrReplace(FieldValue);

        }

        /// <summary>
        /// Each subtype writes its own set of Value* columns. An option ID of -1 marks the typed-in
        /// external entry.
        /// </summary>
        public void SetValuesFromSelectedDropDown(bool ResetExternal = false)
        {
            // With no option, ValueInt and ValueVarChar are cleared but ValueText keeps its
            // earlier text.
            if (FieldValue.SelectedDropDownOption == null)
            {
                FieldValue.ValueInt = null;
                FieldValue.ValueVarChar = null;
                return;
            }

            //get all field customizations
            if (FieldSubType == eFieldSubType.DROP_DOWN_CUSTOM) //manually added options
            {
                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.OptionID;//get from value int field
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text;//get from value text field
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_EMPLOYEE) //employees
            {
                FieldValue.ValueVarChar = FieldValue.SelectedDropDownOption.EmpNo; //read from valuevarchar
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text;//align to other work item fields, whose text is saved as text field
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL) //has external option at end
            {
                FieldValue.ValueVarChar = FieldValue.SelectedDropDownOption.EmpNo; //only if chose internal
                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.ContactID; //only if chose internal
                
                // A ContactID of -1 stores the marker EXTERNAL in place of an employee number.
                // CheckIfMandatoryFilled looks for this marker.
                FieldValue.ValueVarChar = FieldValue.ValueInt == -1 ? "EXTERNAL" : FieldValue.ValueVarChar; //if  chose external
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text; //internal or external, same text field will work
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_ADDRESS_BOOK) //regular address book
            {
                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.ContactID; //save contact id within valueint
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text; //align to other work item fields, whose text is saved as text field
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL) //has the external option, to manually type
            {
                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.ContactID; //save contact id within valueint
                // Internal contacts get an empty string here, not null.
                FieldValue.ValueVarChar = FieldValue.ValueInt == -1 ? "EXTERNAL" : ""; //if chose externla, set this flag
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text; //internal or external, same text field will work
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_JOB) //sets job no in varchar
            {
                FieldValue.ValueVarChar = FieldValue.SelectedDropDownOption.Job; //since job no. is string, set varchar value
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text;//align to other work item fields, whose text is saved as text field
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_EQUIPMENT) //only option
            {
                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.EquipmentID; //set the eq. id field
                FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text; //align to other work item fields, whose text is saved as text field                    
            }
            if (FieldSubType == eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL) //has external option
            {

                FieldValue.ValueInt = FieldValue.SelectedDropDownOption.EquipmentID; //set the eq. id field
                // For the external entry, ValueText keeps the description the user typed, and it
                // is cleared only when ResetExternal is true.
                if(FieldValue.ValueInt != -1) //external
                {
                    FieldValue.ValueText = FieldValue.SelectedDropDownOption.Text; //align to other work item fields, whose text is saved as text field                    
                }

                if(FieldValue.ValueInt == -1 && ResetExternal)
                {
                    FieldValue.ValueText = "";
                }
            }

        }

        /// <summary>
        /// The first rule that fails sets IsNotFilled and returns, so at most one reason is
        /// recorded. The action item, hazard and signature selection rules apply even when
        /// Mandatory is false.
        /// </summary>
        public void CheckIfMandatoryFilled()
        {
            IsNotFilled = false;

            //TOGGLES AND DROP DOWNS
            if (FieldType == eFieldType.TOGGLE_3 && Mandatory)
            {
                if (FieldValue.ValueInt == null)
                {
                    IsNotFilled = true;
                    return;
                }
            }
            else if (FieldType == eFieldType.TOGGLE_2 && Mandatory)
            {
                if (FieldValue.ValueInt == null)
                {
                    IsNotFilled = true;
                    return;
                }
            }
            else if (FieldType == eFieldType.TOGGLE_4 && Mandatory)
            {
                if (FieldValue.ValueInt == null)
                {
                    IsNotFilled = true;
                    return;
                }
            }
            else if(FieldType == eFieldType.DROP_DOWN && Mandatory && FieldValue.SelectedDropDownOption == null)
            {
                IsNotFilled = true;
                return;
            }
            else if (FieldType == eFieldType.DROP_DOWN && Mandatory)
            {
                //external options have to be separately check if mandatory.  if mandatory is true, external must be selected and some value typed for external block
                if (FieldSubType == eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL || FieldSubType == eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL)
                {
                    // Equipment with external never gets the EXTERNAL marker in ValueVarChar, so
                    // it is recognised by ValueInt -1.
                    if ((FieldValue.ValueVarChar == "EXTERNAL" || (FieldSubType == eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL && FieldValue.ValueInt == -1)) && string.IsNullOrWhiteSpace(FieldValue.ValueText))
                    {
                        IsNotFilled = true;
                        return;
                    }
                }
            }

            //DATE
            if (FieldType == eFieldType.DATE && Mandatory && FieldValue.ValueDate == null) { IsNotFilled = true; return; }

            //TEXTBOXES AND AREAS
            if (FieldType == eFieldType.TEXTBOX && Mandatory && string.IsNullOrWhiteSpace(FieldValue.ValueVarChar)) { IsNotFilled = true; return; }
            if (FieldType == eFieldType.TEXTAREA && Mandatory && string.IsNullOrWhiteSpace(FieldValue.ValueText)) { IsNotFilled = true; return; }

            //ACTION ITEM.  either comment should be empty, or comment + task owner both should be selected
            if (FieldType == eFieldType.ACTION_ITEM && !string.IsNullOrWhiteSpace(FieldValue.ValueText) && FieldValue.SelectedDropDownOption == null)
            {
                IsNotFilled = true;
                return;
            }

            //HAZARD ASSESSMENT.  all 3 fields can be mandatory.
            if (FieldType == eFieldType.HAZARD_ASSESSMENT)
            {
                //if any field out of 3 is not empty, risk level is mandatory

                if (!string.IsNullOrWhiteSpace(FieldValue.ValueText) || !string.IsNullOrWhiteSpace(FieldValue.ValueText2))
                {
                    if (FieldValue.ValueInt == null || FieldValue.ValueInt2 == null)
                    {
                        IsNotFilled = true;
                        return;
                    }
                }
                // Hazard fields always return here, so the rules below are never reached for them.
                return;
            }

            //ATTACHMENTS
            if (FieldType == eFieldType.ATTACHMENT && Mandatory && FieldValue.AttachmentFiles.Count == 0)
            {
                IsNotFilled = true;
                return;
            }

            //SIGNATURES
            if (FieldType == eFieldType.SIGNATURE && Mandatory)
            {
                // Matching is done on the enum member's name, so renaming or adding
                // SIGNATURE_ON_SUBMIT members changes which subtypes are checked. SIGN_LATER and
                // SKIPPED count as filled even without a signature date.
                if (FieldSubType.ToString().Contains("SIGNATURE_ON_SUBMIT")) //it can be SIGNATURE_ON_SUBMIT_WORKER, ON_SUBMIT_SUPERVISOR, ON_SUBMIT_CLIENT, ON_SUBMIT_CONTRACTOR, ON_SUBMIT_SUBCONTRACTOR
                {
                    //if signature date is empty (does not have signature), the signature is not filled
                    if (FieldValue.ValueDate.GetValueOrDefault(new DateTime(1900, 1, 1)).Year == 1900 &&
                        FieldValue.SignatureStatus != CFormData.eSignatureStatus.SIGN_LATER &&
                        FieldValue.SignatureStatus != CFormData.eSignatureStatus.SKIPPED)
                    {
                        IsNotFilled = true;
                        return;
                    }
                }
            }

            //signature selections
            if(FieldSubType == eFieldSubType.SIGNATURE_SELECTION && FieldValue.SelectedDropDownOption == null)
            {
                IsNotFilled = true;
                return;
            }
        }

        public string GetSubTypeText()
        {
            switch (FieldSubType)
            {
                case eFieldSubType.SIGNATURE_ON_SUBMIT_WORKER:
                    return "Worker";
                case eFieldSubType.SIGNATURE_ON_SUBMIT_SUPERVISOR:
                    return "Supervisor";
                case eFieldSubType.SIGNATURE_JOB_PM:
                    return "Project Manager";
                case eFieldSubType.SIGNATURE_ON_SUBMIT_CLIENT:
                    return "Client/Consultant";
                case eFieldSubType.SIGNATURE_ON_SUBMIT_CONTRACTOR:
                    return "Contractor";
                case eFieldSubType.SIGNATURE_ON_SUBMIT_SUBCONTRACTOR:
                    return "Subcontractor";
                case eFieldSubType.SIGNATURE_CUSTOM_EMAIL:
                    return this.PlaceholderText;
            }

            // Subtypes without a label fall back to the enum name, for example
            // SIGNATURE_SELECTION.
            return FieldSubType.ToString();
        }
        #endregion
    }
}
