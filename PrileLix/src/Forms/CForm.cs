/*
 * Keeps filled-in forms in a local SQLite table, downloads them from the web API and uploads local
 * edits back. GetFormsFromAPI and GetMyFormsFromAPI store the CForm, CFormData and CFileAttachment
 * rows they receive, but skip any form whose local row has IsSynchronized false, so pending edits
 * are not overwritten. GetFromStorage reads the rows back and filters them by the criteria. It
 * then attaches a deep-cloned template to each form and fills every field through SetFormField.
 * UploadToApi posts a form, then marks it synchronized and can delete it locally. A form's data
 * and attachments are linked by FormID when it is positive, otherwise by the local SQLiteID.
 */
using PrileLix.DependencyServices;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using Force.DeepCloner;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace PrileLix.Forms
{
    /// <summary>
    /// Maps the class to the "tForms" table; properties marked Ignore exist only in memory and are
    /// rebuilt by GetFromStorage.
    /// </summary>
    [SQLite.Table("tForms")]
    public class CForm : System.ComponentModel.INotifyPropertyChanged
    {
        //DATABASE PROPERTIES
        [SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("_id")]
        public int? SQLiteID { get; set; }

        /// <summary>
        /// Server identifier. SQLite treats NULLs as distinct under a UNIQUE constraint, so many
        /// unsent forms with a null FormID can coexist.
        /// </summary>
        [SQLite.Unique]                                                       
        public int? FormID { get; set; }

        /// <summary>
        /// Filled from the first DROP_DOWN_JOB field value in GetFromStorage. The empty default
        /// matters because the detail strings read Job.Length.
        /// </summary>
        public string Job { get; set; } = "";

        public int TemplateID { get; set; }

        /// <summary>
        /// Filled from the first TEXTBOX_LOCATION field value in GetFromStorage; may be null, so
        /// readers guard it with ?? "".
        /// </summary>
        public string Location { get; set; }

        public DateTime? FormDate { get; set; }
        
        /// <summary>
        /// Stored as the enum's integer value, so the numbers in eStatus must stay fixed once rows
        /// exist.
        /// </summary>
        public eStatus Status { get; set; }

        public string RejectionComments { get; set; } = "";

        public bool Deleted { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        public string LastModifiedBy { get; set; } = "";

        public DateTime? SubmittedDate { get; set; }

        public string SubmittedBy { get; set; } = "";

        /// <summary>
        /// Filled from the first TEXTBOX_FORM_NUMBER field value; an empty string is shown as "New"
        /// in the list details.
        /// </summary>
        public string FormNumber { get; set; } = "";

        public decimal Score { get; set; } = 0;

        /// <summary>
        /// False marks local changes not yet uploaded. The download methods leave such forms alone,
        /// GetNumberOfFormsToUpload counts them, and PrepareDataForSync selects them. Forms
        /// deserialized from the API keep the default true.
        /// </summary>
        public bool IsSynchronized { get; set; } = true;

        /// <summary>
        /// Used by the OwnedByUserOnly search filter; CopyThisForm sets it to true on copies.
        /// </summary>
        public bool IsOwnedByUser { get; set; } = true;


        /// <summary>
        /// Not stored; GetFromStorage replaces it with a deep clone of the matching template so
        /// field values set on it stay per form.
        /// </summary>
        [SQLite.Ignore]
        public CFormTemplate FormTemplate { get; set; } = new CFormTemplate();

        /// <summary>
        /// Not stored with the form. Its rows live in the CFormData table, linked by FormID or
        /// SQLiteID, and GetFromStorage reloads them here.
        /// </summary>
        [SQLite.Ignore]
        public List<CFormData> Data { get; set; } = new List<CFormData>();

        //DISPLAY PROPERTIES
        [SQLite.Ignore]
        public string StatusColour { get; set; } = "Black";

        [SQLite.Ignore]
        public string StatusText { get; set; } = "";

        [SQLite.Ignore]
        public string LocationDisplayText { get; set; } = "";

        [SQLite.Ignore]
        public string MyFormsListPageDetails { get; set; } = "";

        [SQLite.Ignore]
        public string FormSearchListPageDetails { get; set; } = "";

        [SQLite.Ignore]
        public string EquipInsListPageDetails { get; set; } = "";

        [SQLite.Ignore]
        public string EquipmentDescription { get; set; } = "";

        /// <summary>
        /// Set from ValueInt of the first equipment drop-down field, with 0 when there is no usable
        /// value; 0 or null shows as "None" in EquipInsListPageDetails.
        /// </summary>
        public int? EquipmentID = null;

        [SQLite.Ignore]
        public string CollectionViewBackgroundColor { get; set; } = "White";

        //-----FOR SQLITE EXTENTION-----
        public static object CSQliteConnectionExtensions { get; private set; }


        /// <summary>
        /// Numeric values are persisted and exchanged with the API, hence the gaps, such as 8 for
        /// PENDING_WET_SIGNATURES.
        /// </summary>
        public enum eStatus
        {
            DRAFT = 0,
            PENDING_WET_SIGNATURES = 8,
            SUBMITTED = 10,
            REJECTED = 15,
            APPROVED = 20,
            COMPLETE = 50
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A null property name tells bindings that every property changed. The empty catch also
        /// absorbs the NullReferenceException raised when no handler is subscribed.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            // Trigger that all properties of the class have changed, causing the binding to update.
            try
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(null));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the whole row with InsertOrReplace, keyed on SQLiteID. The default argument false
        /// marks the form as pending upload; UploadToApi passes true after a successful post.
        /// </summary>
        public bool SaveForm(bool Synchronized = false)
        {
            var ret = false;

            IsSynchronized = Synchronized;

            SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();
            // Creates the table on first use; on later calls it leaves an existing table as it is.
            Database.CreateTable<CForm>();
            Database.InsertOrReplace(this);

            return ret;
        }

        /// <summary>
        /// Searches the server and merges the results into local storage. The database is only
        /// touched when the response succeeds.
        /// </summary>
        public static async Task<HttpResponseMessage> GetFormsFromAPI(CFormSearchCriteria Criteria)
        {
            // Starting value returned when an exception is thrown before any response arrives.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            List<CForm> Output = new List<CForm>();

            SQLite.SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CForm>();

            // Read before the request so that forms with pending local edits can be excluded from
            // what gets written.
            List<CForm> UnsynchronizedForms = DatabaseConnection.Table<CForm>().Where(t => t.IsSynchronized == false).ToList();

            try
            {
                CRequestParameters RequestParams = new CRequestParameters();
                RequestParams.RequestURL = Settings.API_URL + "Forms/GetForms";
                RequestParams.UriParameterNames = new List<string>() { "SearchCriteria" };
                // The whole criteria object travels as JSON in the single URI parameter
                // "SearchCriteria".
                RequestParams.UriParameterValues = new List<string>() { JsonConvert.SerializeObject(Criteria) };

                // A timeout is applied only when the criteria supply one; otherwise the request
                // uses CRequestParameters' default.
                if (Criteria.TimeoutLimit != null)
                {
                    RequestParams.UseTimeout = true;
                    RequestParams.Timeout = (TimeSpan)Criteria.TimeoutLimit;
                }


                ResponseMessage = await new CRequests().GetDataFromApi(RequestParams);

                // A failed status is returned to the caller as is, leaving the database unchanged.
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }

                Output = JsonConvert.DeserializeObject<List<CForm>>(await ResponseMessage.Content.ReadAsStringAsync());

                // Storage failures are reported to Raygun but not rethrown, so the caller still
                // receives the successful response.
                try
                {
                    List<CFormData> AllFormData = new List<CFormData>();
                    List<CFileAttachment> AllAttachmentFiles = new List<CFileAttachment>();

                    // Drops server copies of forms that have unsent local edits. For example, if
                    // local form 12 has IsSynchronized false, server form 12 is not written and
                    // the local version survives.
                    Output.RemoveAll(t => UnsynchronizedForms.Exists(x => x.FormID == t.FormID));

                    // Forms arriving without Data are skipped here rather than failing the
                    // AddRange.
                    foreach (CForm Form in Output.Where(t => t.Data != null))
                    {
                        AllFormData.AddRange(Form.Data);
                    }

                    foreach (CFormData FormData in AllFormData.Where(t => t.AttachmentFiles != null))
                    {
                        AllAttachmentFiles.AddRange(FormData.AttachmentFiles);
                    }

                    DatabaseConnection.CreateTable<CForm>();
                    // The second argument runs the batch in one transaction, so the form rows are
                    // written together.
                    DatabaseConnection.InsertOrReplaceAll(Output, true);

                    DatabaseConnection.CreateTable<CFormData>();
                    DatabaseConnection.InsertOrReplaceAll(AllFormData, true);

                    DatabaseConnection.CreateTable<CFileAttachment>();
                    List<CFileAttachment> FilesStored = DatabaseConnection.Table<CFileAttachment>().ToList();

                    // An attachment row is (re)written when no stored row with its FileID has a
                    // DateCached year above 1900, or when its file is absent from device storage.
                    // A row cached in a later year with its file present is left untouched.
                    foreach (CFileAttachment File in AllAttachmentFiles)
                    {
                        if (!FilesStored.Exists(t => t.FileID == File.FileID && t.DateCached.Year > 1900) || !File.DoesFileExistInStorage())
                        {
                            // Every stored row with the same FileID is deleted before the insert,
                            // so the attachment ends up with a single row.
                            foreach (CFileAttachment FileToDelete in FilesStored.Where(t => t.FileID == File.FileID))
                            {
                                DatabaseConnection.Delete(FileToDelete);
                            }

                            DatabaseConnection.Insert(File);
                        }                        
                    }
                }
                catch (Exception ExInner)
                {
                    RaygunClient.Current.Send(ExInner);
                }
            }
            catch (Exception Ex)
            {
                RaygunClient.Current.Send(Ex);
            }

            return ResponseMessage;
        }

        /// <summary>
        /// Replaces the user's synchronized forms with the server's list while keeping every form
        /// that has unsent local changes.
        /// </summary>
        public static async Task<HttpResponseMessage> GetMyFormsFromAPI()
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            List<CForm> Output = new List<CForm>();

            try
            {
                CRequestParameters RequestParams = new CRequestParameters();
                RequestParams.RequestURL = Settings.API_URL + "Forms/GetMyForms";

                ResponseMessage = await new CRequests().GetDataFromApi(RequestParams);

                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }

                Output = JsonConvert.DeserializeObject<List<CForm>>(await ResponseMessage.Content.ReadAsStringAsync());

                try
                {
                    SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();

                    Database.CreateTable<CForm>();
                    Database.CreateTable<CFormData>();
                    List<CForm> UnsynchronizedForms = Database.Table<CForm>().Where(t => t.IsSynchronized == false).ToList();
                    // Link IDs of the unsent forms, using the same rule as the data rows: FormID
                    // when positive, else SQLiteID. For example, a new form with SQLiteID 7 keeps
                    // data rows whose FormID is 7.
                    List<int?> KeptFormIDs = UnsynchronizedForms.Select(f => f.FormID > 0 ? f.FormID : f.SQLiteID).ToList();
                    // Server copies of forms with pending local edits are discarded, as in
                    // GetFormsFromAPI.
                    Output.RemoveAll(t => UnsynchronizedForms.Exists(x => x.FormID == t.FormID));

                    List<CFormData> AllFormData = new List<CFormData>();
                    List<CFileAttachment> AllAttachmentFiles = new List<CFileAttachment>();

                    // Unlike GetFormsFromAPI, this loop and the next expect Data and
                    // AttachmentFiles to be present on every item.
                    foreach (CForm Form in Output)
                    {
                        AllFormData.AddRange(Form.Data);
                    }

                    foreach (CFormData FormData in AllFormData)
                    {
                        AllAttachmentFiles.AddRange(FormData.AttachmentFiles);
                    }

                    // Removes all synchronized forms, including ones no longer returned by the
                    // server, so the table mirrors the response plus unsent forms.
                    Database.Table<CForm>().Delete(t => t.IsSynchronized == true);
                    Database.InsertAll(Output, true);

                    // Deletes the data of every form not in KeptFormIDs before the fresh data is
                    // inserted, so stale values of replaced forms do not linger.
                    Database.Table<CFormData>().Delete(d => !KeptFormIDs.Contains(d.FormID));
                    Database.InsertAll(AllFormData, true);

                    Database.CreateTable<CFileAttachment>();
                    List<CFileAttachment> FilesStored = Database.Table<CFileAttachment>().ToList();

                    // Only field-value attachments are compared, so attachments of other record
                    // types are neither matched nor deleted below.
                    FilesStored.RemoveAll(t => t.RecordType != CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE);

                    foreach (CFileAttachment File in AllAttachmentFiles)
                    {
                        if (!FilesStored.Exists(t => t.FileID == File.FileID && t.DateCached.Year > 1900) || !File.DoesFileExistInStorage())
                        {
                            // Only the first stored row with this FileID is removed before
                            // inserting the new one.
                            if (FilesStored.Exists(t => t.FileID == File.FileID))
                            {
                                Database.Delete(FilesStored.Where(t => t.FileID == File.FileID).First());
                            }

                            Database.Insert(File);
                        }
                    }
                }
                catch (Exception ExInner)
                {
                    RaygunClient.Current.Send(ExInner);
                }
            }
            catch (Exception Ex)
            {
                RaygunClient.Current.Send(Ex);
            }

            return ResponseMessage;
        }

        /// <summary>
        /// Deletes field-value attachment rows whose RecordID matches no CFormData DataID or
        /// SQLiteID and no CFormField FieldID.
        /// </summary>
        public static void CleanupFileAttachments()
        {
            SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();

            Database.CreateTable<CFormData>();
            List<CFormData> AllFormData = Database.Table<CFormData>().ToList();

            Database.CreateTable<CFormField>();
            List<CFormField> AllFormFields = Database.Table<CFormField>().ToList();

            Database.CreateTable<CFileAttachment>();
            List<CFileAttachment> AllFileAttachments = Database.Table<CFileAttachment>().ToList();

            AllFileAttachments.RemoveAll(t => t.RecordType != CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE);

            // ToList takes a snapshot so rows can be deleted while iterating.
            foreach (CFileAttachment AttachedFile in AllFileAttachments.Where(
                t => !AllFormData.Exists(d => d.DataID == t.RecordID || d.SQLiteID == t.RecordID) &&
                     !AllFormFields.Exists(f => f.FieldID == t.RecordID)).ToList())
            {
                // The row is removed only when its cached file was deleted, so a failed file
                // delete leaves the row for a later run.
                if (AttachedFile.DeleteCachedFile())
                {
                    Database.Delete(AttachedFile);
                }
            }
        }



        /// <summary>
        /// Counts forms still waiting for upload.
        /// </summary>
        public static int GetNumberOfFormsToUpload()
        {
            SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();

            Database.CreateTable<CForm>();
            return Database.Table<CForm>().Where(o => o.IsSynchronized == false).Count();
        }

        /// <summary>
        /// Loads every stored form and narrows the list in memory. Each criterion applies only when
        /// set: positive IDs, non-empty lists and a non-empty Job. Criteria.Job and the lists are
        /// read directly, so they must not be null.
        /// </summary>
        public static List<CForm> GetFromStorage(CFormSearchCriteria Criteria)
        {
            List<CForm> Output = new List<CForm>();
            List<CForm> InvalidForms = new List<CForm>();
            SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();

            Database.CreateTable<CForm>();
            Database.CreateTable<CFormData>();
            Database.CreateTable<CFileAttachment>();

            Output = Database.Table<CForm>().ToList();

            if (Criteria.SQLiteFormID > 0)
            {
                Output.RemoveAll(t => t.SQLiteID != Criteria.SQLiteFormID);
            }

            if (Criteria.FormID > 0)
            {
                Output.RemoveAll(t => t.FormID != Criteria.FormID);
            }

            if (Criteria.FormIDs.Count > 0)
            {
                Output.RemoveAll(t => !Criteria.FormIDs.Exists(x => x == t.FormID));
            }


            if (Criteria.TemplateID > 0)
            {
                Output.RemoveAll(t => t.TemplateID != Criteria.TemplateID);
            }


            // Sync preparation keeps only unsent forms and also switches SetFormField into its
            // upload mode further down.
            if (Criteria.PrepareDataForSync)
            {
                Output.RemoveAll(t => t.IsSynchronized == true);
            }

            if (Criteria.OwnedByUserOnly)
            {
                Output.RemoveAll(t => t.IsOwnedByUser == false);
            }

            if (Criteria.Job.Length > 0)
            {
                Output.RemoveAll(t => t.Job != Criteria.Job);
            }

            if (Criteria.StatusList.Count > 0)
            {
                if (Criteria.StatusList.Count > 0)
                {
                    Output.RemoveAll(t => !Criteria.StatusList.Exists(x => x == t.Status));
                }
            }

            // Data, templates and attachments are loaded once and shared by the loop below.
            List<CFormData> AllFormData = Database.Table<CFormData>().ToList();
            List<CFormTemplate> AllFormTemplates = CFormTemplate.GetFromStorage(new CFormTemplateSearchCriteria());
            List<CFileAttachment> AllAttachmentFiles = Database.Table<CFileAttachment>().ToList();

            // Any exception while building a form moves it to InvalidForms instead of aborting the
            // whole search.
            foreach (CForm Form in Output)
            {
                try
                {
                    // If no template has this TemplateID, the template access here or on the next
                    // line throws, and the form is treated as invalid. The clone keeps field
                    // values set on one form off the shared template.
                    Form.FormTemplate = AllFormTemplates.Find(o => o.TemplateID == Form.TemplateID).DeepClone();

                    foreach (CFormSection FormSection in Form.FormTemplate.Sections)
                    {
                        // Each section holds three field lists; all are visited, and fields
                        // without a positive FieldID are skipped.
                        foreach (List<CFormField> CurFormFields in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
                        {
                            foreach (CFormField FormField in CurFormFields.Where(t => t.FieldID > 0))
                            {
                                SetFormField(Form, FormField, AllFormData, AllAttachmentFiles, Criteria.PrepareDataForSync);
                            }
                        }
                    }

                    // When several job fields exist, the one used comes first by its section's
                    // DisplayOrder and then by its own. For example, a field in section order 1
                    // beats one in section order 2. A field whose section is missing sorts first
                    // because its null key orders before any number.
                    if (Form.FormTemplate.Fields.Exists(t => t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_JOB))
                    {
                        var Field = Form.FormTemplate.Fields
                                .Where(t => t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_JOB)
                                .OrderBy(f => Form.FormTemplate.Sections
                                            .Where(s => s.SectionID == f.SectionID)
                                            .FirstOrDefault()?.DisplayOrder
                                        )
                                .ThenBy(f => f.DisplayOrder)
                                .FirstOrDefault();

                        if (Form.FormID > 0)
                        {
                            // Stored forms link data by FormID; unsent forms link it by SQLiteID.
                            // No matching row gives an empty Job.
                            Form.Job = AllFormData.Where(t => t.FormID == Form.FormID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                        else
                        {
                            Form.Job = AllFormData.Where(t => t.FormID == Form.SQLiteID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                    }

                    // Same field selection as for the job, applied to the form number text box.
                    if (Form.FormTemplate.Fields.Exists(t => t.FieldSubType == CFormField.eFieldSubType.TEXTBOX_FORM_NUMBER))
                    {
                        var Field = Form.FormTemplate.Fields
                                .Where(t => t.FieldSubType == CFormField.eFieldSubType.TEXTBOX_FORM_NUMBER)
                                .OrderBy(f => Form.FormTemplate.Sections
                                            .Where(s => s.SectionID == f.SectionID)
                                            .FirstOrDefault()?.DisplayOrder
                                        )
                                .ThenBy(f => f.DisplayOrder)
                                .FirstOrDefault();

                        if (Form.FormID > 0)
                        {
                            Form.FormNumber = AllFormData.Where(t => t.FormID == Form.FormID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                        else
                        {
                            Form.FormNumber = AllFormData.Where(t => t.FormID == Form.SQLiteID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                    }

                    // Same field selection, applied to the location text box.
                    if (Form.FormTemplate.Fields.Exists(t => t.FieldSubType == CFormField.eFieldSubType.TEXTBOX_LOCATION))
                    {
                        var Field = Form.FormTemplate.Fields
                                .Where(t => t.FieldSubType == CFormField.eFieldSubType.TEXTBOX_LOCATION)
                                .OrderBy(f => Form.FormTemplate.Sections
                                            .Where(s => s.SectionID == f.SectionID)
                                            .FirstOrDefault()?.DisplayOrder
                                        )
                                .ThenBy(f => f.DisplayOrder)
                                .FirstOrDefault();

                        if (Form.FormID > 0)
                        {
                            Form.Location = AllFormData.Where(t => t.FormID == Form.FormID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                        else
                        {
                            Form.Location = AllFormData.Where(t => t.FormID == Form.SQLiteID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueVarChar ?? "";
                        }
                    }

                    // Both equipment drop-down subtypes count; the first by section and field
                    // order is used.
                    if (Form.FormTemplate.Fields.Exists(t => t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT ||
                                                             t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL))
                    {
                        var Field = Form.FormTemplate.Fields
                                        .Where(t => t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT ||
                                                    t.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL)
                                        .OrderBy(f => Form.FormTemplate.Sections
                                                                .Where(s => s.SectionID == f.SectionID)
                                                                .FirstOrDefault()?.DisplayOrder
                                                )
                                        .ThenBy(f => f.DisplayOrder)
                                        .FirstOrDefault();

                        if (Form.FormID > 0)
                        {
                            // Rows holding -1 in ValueInt are skipped for the ID, and no match
                            // gives 0. The description comes from the first matching row whatever
                            // its ValueInt.
                            Form.EquipmentID = AllFormData.Where(t => t.FormID == Form.FormID && t.FieldID == Field.FieldID && t.ValueInt != -1).FirstOrDefault()?.ValueInt ?? 0;

                            Form.EquipmentDescription = AllFormData.Where(t => t.FormID == Form.FormID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueText ?? "";
                        }
                        else
                        {
                            Form.EquipmentID = AllFormData.Where(t => t.FormID == Form.SQLiteID && t.FieldID == Field.FieldID && t.ValueInt != -1).FirstOrDefault()?.ValueInt ?? 0;

                            Form.EquipmentDescription = AllFormData.Where(t => t.FormID == Form.SQLiteID && t.FieldID == Field.FieldID).FirstOrDefault()?.ValueText ?? "";
                        }
                    }

                    // Form.Data holds the same CFormData objects that SetFormField just updated,
                    // so attachments prepared for sync travel with the form.
                    if (Form.FormID > 0)
                    {
                        Form.Data = AllFormData.Where(o => o.FormID == Form.FormID).ToList();
                    }
                    else
                    {
                        Form.Data = AllFormData.Where(o => o.FormID == Form.SQLiteID).ToList();
                    }

                    Form.StatusColour = Form.GetStatusColour();
                    Form.StatusText = Form.GetStatusText(false);
                    Form.LocationDisplayText = (Form.Location??"").Length > 0 ? "Loc: " + Form.Location : "";
                    // For example, an empty FormNumber with Job "J1" gives "Form #: New    Job:
                    // J1".
                    Form.MyFormsListPageDetails = "Form #: " + (Form.FormNumber.Length > 0 ? Form.FormNumber : "New") + (Form.Job.Length > 0 ? "    Job: " + Form.Job : "");
                    // Null or 0 EquipmentID shows "None"; otherwise the number is shown.
                    Form.EquipInsListPageDetails = "Equip ID: " + ((Form.EquipmentID ?? 0) == 0 ? "None" : Form.EquipmentID.ToString()) + (Form.Job.Length > 0 ? "    Job: " + Form.Job : "");
                    Form.FormSearchListPageDetails = "Form #: " + (Form.FormNumber.Length > 0 ? Form.FormNumber : "New") + ((Form.Location??"").Length > 0 ? "    Loc: " + Form.Location : "");
                }
                catch(Exception Ex)
                {
                    InvalidForms.Add(Form);
                    RaygunClient.Current.Send(Ex);
                }
            }

            // Invalid forms are always dropped from the result. Only synchronized ones are also
            // deleted with their data rows, so unsent edits remain in the database.
            foreach (CForm Form in InvalidForms)
            {
                Output.Remove(Form);

                if (!Form.IsSynchronized)
                {
                    continue;
                }

                List<CFormData> FormDatas = new List<CFormData>();

                if (Form.FormID > 0)
                {
                    FormDatas = AllFormData.Where(o => o.FormID == Form.FormID).ToList();
                }
                else
                {
                    FormDatas = AllFormData.Where(o => o.FormID == Form.SQLiteID).ToList();
                }

                foreach (CFormData FormData in FormDatas)
                {
                    Database.Delete(FormData);
                }

                Database.Delete(Form);
            }

            try
            {
                // Category is filtered last because it needs the attached templates; invalid forms
                // are already gone by then.
                if (Criteria.TemplateCategoryID > 0)
                {
                    Output.RemoveAll(t => t.FormTemplate.CategoryID != Criteria.TemplateCategoryID);
                }
            }
            catch (Exception Ex)
            {
                RaygunClient.Current.Send(Ex);
            }

            return Output;
        }

        /// <summary>
        /// Sets FieldValue to the form's first data row for this field, or to a fresh CFormData
        /// when there is none. With PrepareDataForSync it loads attachment content for upload;
        /// without it, it resolves attachments and the selected drop-down option for display.
        /// </summary>
        public static void SetFormField(CForm Form, CFormField FormField, List<CFormData> AllFormData, List<CFileAttachment> AllAttachmentFiles, bool PrepareDataForSync = false)
        {
            if (Form.FormID > 0)
            {
                FormField.FieldValue = AllFormData.Where(o => o.FormID == Form.FormID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
            }
            else
            {
                FormField.FieldValue = AllFormData.Where(o => o.FormID == Form.SQLiteID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
            }

            if (PrepareDataForSync)
            {
                // Holds the field's data row for upload preparation; when a row exists, it is the
                // same object assigned to FieldValue above.
                CFormData FormData = new CFormData();
                List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

                switch (FormField.FieldType)
                {
                    case CFormField.eFieldType.ATTACHMENT:
                        if (Form.FormID > 0)
                        {
                            FormData = AllFormData.Where(o => o.FormID == Form.FormID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
                        }
                        else
                        {
                            FormData = AllFormData.Where(o => o.FormID == Form.SQLiteID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
                        }

                        // Attachment rows link to the data row's DataID when it is positive, else
                        // to its SQLiteID.
                        if (FormData.DataID > 0)
                        {
                            FileAttachments = AllAttachmentFiles.Where(t => t.RecordID == FormData.DataID).ToList();
                        }
                        else
                        {
                            FileAttachments = AllAttachmentFiles.Where(t => t.RecordID == FormData.SQLiteID).ToList();
                        }

                        foreach (CFileAttachment FileAttachment in FileAttachments)
                        {
                            // Only files present on the device and not yet synchronized get Base64
                            // content. A non-empty TempFileGUID replaces S3GUID. A read failure is
                            // reported, and the file is still listed without content.
                            if (FileAttachment.DoesFileExistInStorage() && !FileAttachment.Synchronized)
                            {
                                try
                                {
                                    FileAttachment.Base64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(FileAttachment.GetCachedFilePath()));
                                    FileAttachment.S3GUID = FileAttachment.TempFileGUID.Length > 0 ? FileAttachment.TempFileGUID : FileAttachment.S3GUID;
                                }
                                catch (Exception Ex)
                                {
                                    RaygunClient.Current.Send(Ex);
                                }
                            }
                        }

                        FormData.AttachmentFiles = new List<CFileAttachment>();
                        FormData.AttachmentFiles.AddRange(FileAttachments);
                        break;

                    case CFormField.eFieldType.SIGNATURE:
                        if (Form.FormID > 0)
                        {
                            FormData = AllFormData.Where(o => o.FormID == Form.FormID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
                        }
                        else
                        {
                            FormData = AllFormData.Where(o => o.FormID == Form.SQLiteID && o.FieldID == FormField.FieldID).DefaultIfEmpty(new CFormData()).FirstOrDefault();
                        }

                        if (FormData.DataID > 0)
                        {
                            FileAttachments = AllAttachmentFiles.Where(t => t.RecordID == FormData.DataID).ToList();
                        }
                        else
                        {
                            FileAttachments = AllAttachmentFiles.Where(t => t.RecordID == FormData.SQLiteID).ToList();
                        }

                        // A missing ValueDate becomes 1900-01-01, so only signatures with a later
                        // date and at least one file are encoded. Only the first file is read.
                        if ((FormData.ValueDate ?? new DateTime(1900, 1, 1)).Year > 1900 && FileAttachments.Count > 0)
                        {
                            try
                            {
                                if (FileAttachments[0].DoesFileExistInStorage() && !FileAttachments[0].Synchronized)
                                {
                                    FileAttachments[0].Base64Data = Convert.ToBase64String(System.IO.File.ReadAllBytes(FileAttachments[0].GetCachedFilePath()));
                                    FileAttachments[0].S3GUID = FileAttachments[0].TempFileGUID.Length > 0 ? FileAttachments[0].TempFileGUID : FileAttachments[0].S3GUID;
                                }
                            }
                            catch(Exception Ex)
                            {
                                RaygunClient.Current.Send(Ex);
                            }
                        }

                        // Assigned even when nothing was encoded, so the data row always carries
                        // its attachment list for the upload.
                        FormData.AttachmentFiles = new List<CFileAttachment>();
                        FormData.AttachmentFiles.AddRange(FileAttachments);
                        break;
                }
            }
            else
            {
                switch (FormField.FieldType)
                {
                    case CFormField.eFieldType.ATTACHMENT:
                        // Display mode: the list is rebuilt on each call, so repeated calls do not
                        // duplicate attachments.
                        FormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();

                        if (FormField.FieldValue.DataID > 0)
                        {
                            FormField.FieldValue.AttachmentFiles.AddRange(AllAttachmentFiles.Where(t => t.RecordID == FormField.FieldValue.DataID).ToList());
                        }
                        else
                        {
                            FormField.FieldValue.AttachmentFiles.AddRange(AllAttachmentFiles.Where(t => t.RecordID == FormField.FieldValue.SQLiteID).ToList());
                        }

                        break;

                    case CFormField.eFieldType.ACTION_ITEM:
                        // Action items match the stored ValueVarChar against option EmpNo; Find
                        // yields null when no option matches.
                        FormField.FieldValue.SelectedDropDownOption = FormField.DropDownOptions.Find(o => o.EmpNo == FormField.FieldValue.ValueVarChar);
                        break;

                    case CFormField.eFieldType.DROP_DOWN:
                        if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_CUSTOM)
                        {
                            FormField.FieldValue.SelectedDropDownOption = FormField.DropDownOptions.Find(o => o.OptionID == FormField.FieldValue.ValueInt);
                        }

                        if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE ||
                            FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE_WITH_EXTERNAL)
                        {
                            // Employee and address book selections are rebuilt from the stored
                            // values rather than searched in DropDownOptions. A null ValueInt
                            // becomes ContactID 0.
                            FormField.FieldValue.SelectedDropDownOption = new CFormFieldDropDownOption() { EmpNo = FormField.FieldValue.ValueVarChar, Text = FormField.FieldValue.ValueText, ContactID = FormField.FieldValue.ValueInt ?? 0 };
                        }

                        if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK ||
                            FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_ADDRESS_BOOK_WITH_EXTERNAL)
                        {
                            FormField.FieldValue.SelectedDropDownOption = new CFormFieldDropDownOption()
                                { ContactID = FormField.FieldValue.ValueInt ?? 0, Text = FormField.FieldValue.ValueText };
                        }

                        if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_JOB)
                        {
                            FormField.FieldValue.SelectedDropDownOption = FormField.DropDownOptions.Find(o => o.Job == FormField.FieldValue.ValueVarChar);
                        }

                        if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT ||
                            FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EQUIPMENT_WITH_EXTERNAL)
                        {
                            // Equipment options match on ValueInt; a null ValueInt matches only
                            // options whose EquipmentID is also null.
                            FormField.FieldValue.SelectedDropDownOption = FormField.DropDownOptions.Find(o => o.EquipmentID == FormField.FieldValue.ValueInt);
                        }
                        break;

                    case CFormField.eFieldType.SIGNATURE:
                        FormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();

                        if (FormField.FieldValue.DataID > 0)
                        {
                            FormField.FieldValue.AttachmentFiles.AddRange(AllAttachmentFiles.Where(t => t.RecordID == FormField.FieldValue.DataID).ToList());
                        }
                        else
                        {
                            FormField.FieldValue.AttachmentFiles.AddRange(AllAttachmentFiles.Where(t => t.RecordID == FormField.FieldValue.SQLiteID).ToList());
                        }

                        // Signature selection fields also resolve the chosen signer by Username.
                        if (FormField.FieldSubType == CFormField.eFieldSubType.SIGNATURE_SELECTION)
                        {
                            FormField.FieldValue.SelectedDropDownOption = FormField.DropDownOptions.Find(o => o.Username == FormField.FieldValue.ValueVarChar);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Posts the whole form object, with whatever Data and Base64 attachment content is loaded,
        /// to the synchronize endpoint. A non-success status leaves the form marked as unsent.
        /// </summary>
        public async Task<HttpResponseMessage> UploadToApi(bool Cleanup = true)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);

            try
            {

                CApiRequestParameters RequestParams = new CApiRequestParameters();
                RequestParams.RequestURL = Settings.API_URL + "Forms/SynchronizeForm";
                RequestParams.RequestMethod = HttpMethod.Post;
                RequestParams.RequestBody = this;

                ResponseMessage = await new CApiRequest().SendRequest(RequestParams);

                if (ResponseMessage.IsSuccessStatusCode)
                {
                    // Marks the form synchronized before the optional delete. Without Cleanup the
                    // form stays stored but is no longer counted as pending.
                    this.SaveForm(true);

                    if (Cleanup)
                    {
                        this.DeleteFromStorage();
                    }
                }
            }
            catch(Exception Ex)
            {
                // Exceptions are reported with the form attached as custom data; the returned
                // response is then the NotFound default or whatever was received before the
                // failure.
                List<string> CustomData = new List<string>() { "FormData" };
                Dictionary<string, object> TagData = new Dictionary<string, object>() { { "FormData", this } };

                RaygunClient.Current.Send(Ex, CustomData, TagData);
            }

            

            return ResponseMessage;
        }

        /// <summary>
        /// Deletes preview files, cached attachments and their rows for the loaded Data, then the
        /// form row and its data rows. Returns false on any exception, after which earlier
        /// deletions stay done.
        /// </summary>
        public bool DeleteFromStorage()
        {
            bool Output = false;

            try
            {
                SQLite.SQLiteConnection Database = CSQLite.GetSQLiteConnectionObject();

                foreach (CFormData FormData in Data)
                {
                    // A preview file is deleted only when it exists and its path contains the
                    // external root path.
                    if (Xamarin.Forms.DependencyService.Get<IFileUtility>().DoesFileExist(FormData.FilePreviewPath) &&
                        FormData.FilePreviewPath.Contains(Xamarin.Forms.DependencyService.Get<IFileUtility>().GetExternalRootPath()))
                    {
                        Xamarin.Forms.DependencyService.Get<IFileUtility>().DeleteFile(FormData.FilePreviewPath);
                    }

                    // Attachments are reached only through the loaded Data, so a form whose Data
                    // is empty leaves its attachment rows in place.
                    if (FormData.AttachmentFiles != null)
                    {
                        foreach (CFileAttachment FileAttachment in FormData.AttachmentFiles)
                        {
                            FileAttachment.DeleteCachedFile();
                            Database.Delete(FileAttachment);
                        }
                    }
                }

                Database.CreateTable<CForm>();
                Database.CreateTable<CFormData>();

                Database.Table<CForm>().Delete(o => o.SQLiteID == this.SQLiteID);
                // Same link rule as elsewhere. For example, FormID null and SQLiteID 7 deletes
                // data rows with FormID 7.
                int DataFormID = this.FormID > 0 ? this.FormID.Value : this.SQLiteID.GetValueOrDefault();
                Database.Table<CFormData>().Delete(o => o.FormID == DataFormID);

                Output = true;
            }
            catch (Exception Ex)
            {
                RaygunClient.Current.Send(Ex);

                Output = false;
            }

            return Output;
        }

        /// <summary>
        /// Makes an unsent draft copy with new local rows for the form, its field values and its
        /// attachment files.
        /// </summary>
        public CForm CopyThisForm()
        {
            // Deep cloning keeps the template, fields and values of the copy separate from this
            // form.
            CForm NewForm = this.DeepClone();

            NewForm.SQLiteID = null;
            NewForm.FormID = null;
            NewForm.Status = eStatus.DRAFT;
            NewForm.IsOwnedByUser = true;
            NewForm.LastModifiedDate = DateTime.Now;
            NewForm.LastModifiedBy = CAuthentication.CleanUsername(CAuthentication.GetLoggedInDisplayInfo());
            // Saved before the field loop, with IsSynchronized false, so the copy is inserted as a
            // new row and counts as pending upload.
            NewForm.SaveForm();

            List<CFileAttachment> AllFileAttachments = CSQLite.GetSQLiteConnectionObject().Table<CFileAttachment>().ToList();

            foreach (CFormSection FormSection in NewForm.FormTemplate.Sections)
            {
                foreach (List<CFormField> CurFormFields in new List<CFormField>[] { FormSection.FormFields, FormSection.FormFields2, FormSection.FormFields3 })
                {
                    foreach (CFormField FormField in CurFormFields)
                    {
                        // Signatures are not copied: the date and file list are cleared.
                        if (FormField.FieldType == CFormField.eFieldType.SIGNATURE)
                        {
                            FormField.FieldValue.ValueDate = null;
                            FormField.FieldValue.AttachmentFiles = new List<CFileAttachment>();
                        }

                        if (FormField.FieldType == CFormField.eFieldType.ATTACHMENT)
                        {
                            foreach (CFileAttachment AttachedFile in FormField.FieldValue.AttachmentFiles)
                            {
                                if (AttachedFile.DoesFileExistInStorage())
                                {
                                    // The source path is taken before the identifiers are reset,
                                    // and the destination path is read again after, so the file is
                                    // copied to the new attachment's cache location.
                                    string CopyPath = AttachedFile.GetCachedFilePath();

                                    AttachedFile.FileID = 0;
                                    AttachedFile.TempFileGUID = "";
                                    AttachedFile.SQLiteID = null;
                                    AttachedFile.Synchronized = false;

                                    Xamarin.Forms.DependencyService.Get<IFileUtility>().CopyFile(CopyPath, AttachedFile.GetCachedFilePath());
                                }
                            }
                        }

                        // Clearing the value's identifiers keeps the copy from pointing at the
                        // source form's data rows.
                        FormField.FieldValue.DataID = null;
                        FormField.FieldValue.SQLiteID = null;

                        FormField.SaveValue(NewForm, AllFileAttachments);
                    }
                }
            }

            return NewForm;
        }

        /// <summary>
        /// Returns an HTML span with a colour when Colour is true, plain text otherwise. Draft is
        /// never coloured, and values without a case fall through to the final string.
        /// </summary>
        public static string GetStatusText(eStatus Status, bool Colour = true)
        {
            switch (Status)
            {
                case eStatus.DRAFT:
                    return "Draft";

                case eStatus.PENDING_WET_SIGNATURES:
                    return Colour ? $"<span style=\"color: orange;\">Pending Signatures</span>" : "Pending Signatures";

                case eStatus.SUBMITTED:
                    return Colour ? $"<span style=\"color: orange;\">Pending Approval</span>" : "Pending Approval";

                case eStatus.APPROVED:
                    return Colour ? $"<span style=\"color: green;\">Approved</span>" : "Approved";

                case eStatus.REJECTED:
                    return Colour ? $"<span style=\"color: red;\">Rejected</span>" : "Rejected";

                case eStatus.COMPLETE:
                    return Colour ? $"<span style=\"color: blue;\">Complete</span>" : "Complete";
            }

            return "UNKONWN";
        }

        public string GetStatusText(bool Colour = true)
        {
            return GetStatusText(Status, Colour);
        }

        /// <summary>
        /// Colour names for list display; DRAFT, PENDING_WET_SIGNATURES and any other value get
        /// "Black".
        /// </summary>
        public string GetStatusColour()
        {
            switch (Status)
            {
                case eStatus.SUBMITTED:
                    return "Green";

                case eStatus.APPROVED:
                    return "Blue";

                case eStatus.REJECTED:
                    return "Red";

                case eStatus.COMPLETE:
                    return "Blue";
            }

            return "Black";
        }
    }
}
