/*
 * Keeps form templates in local SQLite and rebuilds them for display. GetFromAPI downloads fully
 * populated templates and flattens their nested fields, sections, options and attachments into
 * separate tables, replacing each table wholesale. It then downloads attachment files not yet
 * cached and deletes cached ones nothing refers to any more. GetFromStorage reads those tables
 * back, filters templates by the criteria and fills each field's drop-down options from custom
 * rows, jobs or employees. It then distributes the fields into section columns.
 * IsFormTemplateFilled walks those section column lists, so it gives a meaningful answer only on
 * templates built by GetFromStorage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrileLix.Model;
using PrileLix.Utility;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using SQLite;
using Xamarin.Forms;

namespace PrileLix.Forms
{
	[Table("tFormTemplates")]
	public class CFormTemplate
	{
		/// <summary>
		/// Only ACTIVE is checked here, by the ActiveOnly filter in GetFromStorage.
		/// </summary>
		public enum eStatus
		{
			DRAFT      = 0,
			SUPERSEDED = 10,
			INACTIVE   = 20,
			ACTIVE     = 50,
		}

		/// <summary>
		/// Returns the HTTP response to the caller. A failing API status is passed through
		/// unchanged and no tables are touched. An exception after a successful response is
		/// reported and turned into InternalServerError.
		/// </summary>
		public async static Task<System.Net.Http.HttpResponseMessage> GetFromAPI()
		{
			var ResponseMessage       = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
			var FormTemplateFromAPI = new List<CFormTemplate>();
			try
			{
				var ApiRequest = new CApiRequest();
				var Parameters = new CApiRequestParameters
				{
					RequestURL    = Settings.API_URL + "Forms/GetPopulatedFormTemplates",
					RequestMethod = System.Net.Http.HttpMethod.Get,
				};

				ResponseMessage = await ApiRequest.SendRequest(Parameters);
				if (!ResponseMessage.IsSuccessStatusCode)
				{
					return ResponseMessage;
				}

				FormTemplateFromAPI = JsonConvert.DeserializeObject<List<CFormTemplate>>(await ResponseMessage.Content.ReadAsStringAsync());

				try
				{
					var DatabaseConnection    = CSQLite.GetSQLiteConnectionObject();
					var FormFieldList         = new List<CFormField>();
					var FormFieldFileList     = new List<CFileAttachment>();
					var FormSectionList       = new List<CFormSection>();
					var FormFieldDropDownOptionList = new List<CFormFieldDropDownOption>();

					foreach (var FormTemplate in FormTemplateFromAPI)
					{
						// Nested children are gathered into flat lists because each child type has
						// its own table.
						FormFieldList.AddRange(FormTemplate.Fields);
						FormSectionList.AddRange(FormTemplate.Sections);
					}
					foreach (var FormField in FormFieldList)
					{
						FormFieldDropDownOptionList.AddRange(FormField.DropDownOptions);
						FormFieldFileList.AddRange(FormField.Files);
					}

					// Dropping before inserting means templates, fields, sections and options
					// removed on the server also vanish locally. Each InsertAll runs in one
					// transaction.
					DatabaseConnection.DropTable<CFormTemplate>();
					DatabaseConnection.CreateTable<CFormTemplate>();
					DatabaseConnection.InsertAll(FormTemplateFromAPI, true);

					DatabaseConnection.DropTable<CFormField>();
					DatabaseConnection.CreateTable<CFormField>();
					DatabaseConnection.InsertAll(FormFieldList, true);

					DatabaseConnection.DropTable<CFormSection>();
					DatabaseConnection.CreateTable<CFormSection>();
					DatabaseConnection.InsertAll(FormSectionList, true);

					DatabaseConnection.DropTable<CFormFieldDropDownOption>();
					DatabaseConnection.CreateTable<CFormFieldDropDownOption>();
					DatabaseConnection.InsertAll(FormFieldDropDownOptionList, true);

					// Attachments are not dropped because the table also holds other file records.
					// Only FORM_BUILDER_FIELD_VALUE rows are kept in this list for the comparisons
					// below.
					DatabaseConnection.CreateTable<CFileAttachment>();
					var ExistingDocumentFiles = DatabaseConnection.Table<CFileAttachment>().ToList();
					ExistingDocumentFiles.RemoveAll(t => t.RecordType != CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE);

					foreach (CFileAttachment File in FormFieldFileList)
					{
						// A file is downloaded again when no matching row has a DateCached after
						// year 1900, or when the file is missing from storage.
						if (!ExistingDocumentFiles.Exists(t => t.FileID == File.FileID && t.DateCached.Year > 1900) ||
							!File.DoesFileExistInStorage())
						{
							// The old row is removed before downloading, so the download starts
							// without an existing attachment row.
							if (ExistingDocumentFiles.Exists(t => t.FileID == File.FileID))
							{
								DatabaseConnection.Delete(File);
							}
							await File.DownloadFromAPI(false);
						}
					}

					DatabaseConnection.CreateTable<CFormData>();
					var AllFormData = DatabaseConnection.Table<CFormData>().ToList();

					// Deletes cached attachments that belong to no template field and to no stored
					// form data, matched by either DataID or SQLiteID. The row goes only when
					// DeleteCachedFile reports success, so a file that fails to delete keeps its
					// row.
					foreach (CFileAttachment File in ExistingDocumentFiles.Where(t => !FormFieldFileList.Exists(d => d.FileID == t.FileID) &&
															  !AllFormData.Exists(d => d.DataID == t.RecordID || d.SQLiteID == t.RecordID)))
					{
						if (File.DeleteCachedFile())
						{
							DatabaseConnection.Delete(File);
						}
					}
				}
				catch (Exception ex)
				{
					// The API call succeeded but local storage failed, so the caller sees 500
					// rather than success.
					RaygunClient.Current.Send(ex);
					ResponseMessage = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
				}
			}
			catch (Exception ex)
			{
				RaygunClient.Current.Send(ex);
				// A failing status from the API is kept. Only a successful status is replaced, so
				// the caller never sees success after an exception.
				if (ResponseMessage.IsSuccessStatusCode)
					ResponseMessage = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
			}
			return ResponseMessage;
		}

		/// <summary>
		/// The tables are created first, so reading an empty database returns an empty list instead
		/// of failing. Criteria values of zero or false skip their filter, and set values combine.
		/// </summary>
		public static List<CFormTemplate> GetFromStorage(CFormTemplateSearchCriteria Criteria)
		{
			var ReturnData = new List<CFormTemplate>();

			var DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
			DatabaseConnection.CreateTable<CFormTemplate>();
			DatabaseConnection.CreateTable<CFormSection>();
			DatabaseConnection.CreateTable<CFormField>();
			DatabaseConnection.CreateTable<CFormFieldDropDownOption>();
			DatabaseConnection.CreateTable<CFileAttachment>();
			DatabaseConnection.CreateTable<CEmployee>();
			DatabaseConnection.CreateTable<CJob>();

			ReturnData = DatabaseConnection.Table<CFormTemplate>().ToList();
			if (Criteria.SQLiteTemplateID > 0)
			{
				ReturnData.RemoveAll(t => t.SQLiteID != Criteria.SQLiteTemplateID);
			}
			if (Criteria.TemplateID > 0)
			{
				ReturnData.RemoveAll(t => t.TemplateID != Criteria.TemplateID);
			}
			if (Criteria.CategoryID > 0)
			{
				ReturnData.RemoveAll(t => t.CategoryID != Criteria.CategoryID);
			}
			if (Criteria.ActiveOnly)
			{
				ReturnData.RemoveAll(t => t.Status != eStatus.ACTIVE);
			}

			var SectionList              = DatabaseConnection.Table<CFormSection>().ToList();
			var FormFieldList            = DatabaseConnection.Table<CFormField>().ToList();
			var FormFieldDropDownOptionList    = DatabaseConnection.Table<CFormFieldDropDownOption>().ToList();
			var FormFieldFileList        = DatabaseConnection.Table<CFileAttachment>().ToList();
			var EmployeeList               = CEmployee.GetFromStorage(null);
			var JobList                    = CJob.GetJobListFromStorage(false);

			foreach (CFormField FormField in FormFieldList)
			{
				if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_CUSTOM)
				{
					// Custom options are the stored option rows linked by FieldID.
					FormField.DropDownOptions.AddRange(FormFieldDropDownOptionList.FindAll(o => o.FieldID == FormField.FieldID));
				}
				else if (FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_JOB)
				{
					FormField.DropDownOptions.AddRange(JobList.Select(t => CFormFieldDropDownOption.ConvertJob(t)));
				}
				else if (FormField.FieldSubType == CFormField.eFieldSubType.SIGNATURE_SELECTION)
				{
					// Signature options come from employees with a non-blank username that matches
					// an option row's Text for this field, ignoring case. For example, a row with
					// Text "JDOE" selects the employee whose username is "jdoe".
					if (string.IsNullOrWhiteSpace(FormField.FieldName))
					{
						FormField.FieldName = "Approver";
					}
					FormField.DropDownOptions.AddRange(EmployeeList.Where(Emp => !string.IsNullOrWhiteSpace(Emp.Username) && FormFieldDropDownOptionList.Exists(x => x.FieldID == FormField.FieldID && Emp.Username.ToLower() == x.Text.ToLower()))
															  .Select(Emp => CFormFieldDropDownOption.ConvertEmployee(Emp)));
				}
				// This is a separate check, not another else. Action items and employee drop-downs
				// get every employee added after any options already added above.
				if (FormField.FieldType == CFormField.eFieldType.ACTION_ITEM || FormField.FieldSubType == CFormField.eFieldSubType.DROP_DOWN_EMPLOYEE)
				{
					FormField.DropDownOptions.AddRange(EmployeeList.Select(t => CFormFieldDropDownOption.ConvertEmployee(t)));
				}
				if (FormField.FieldType == CFormField.eFieldType.MEDIA)
				{
					// MediaFile is never null. It falls back to an empty attachment when no
					// attachment's RecordID equals the FieldID.
					FormField.MediaFile = FormFieldFileList.Where(t => t.RecordID == FormField.FieldID).FirstOrDefault() ?? new CFileAttachment();
				}
			}
			foreach (CFormField AttachmentField in FormFieldList.Where(t => t.FieldType == CFormField.eFieldType.ATTACHMENT))
			{
				// An attachment field can offer media only when its own template also has a media
				// field.
				AttachmentField.IsMediaSelectable = FormFieldList.Exists(t => t.TemplateID == AttachmentField.TemplateID && t.FieldType == CFormField.eFieldType.MEDIA);
			}
			// In split view, fields with a ColumnNumber other than 1 to 3 land in no column list.
			foreach (CFormSection FormSection in SectionList.OrderBy(t => t.DisplayOrder))
			{
				if (Settings.FormsSingleColumnView())
				{
					FormSection.FormFields.AddRange(FormFieldList.FindAll(t => t.SectionID == FormSection.SectionID)
														  .OrderBy(t => t.ColumnNumber)
														  .ThenBy(t => t.FixedDisplayOrder));
					// The stored layout is overridden, so the section renders as one column.
					FormSection.ColumnLayout = CFormSection.eColumnLayout.SINGLE_COLUMN;
				}
				else
				{
					FormSection.FormFields.AddRange(FormFieldList.FindAll(t => t.SectionID == FormSection.SectionID && t.ColumnNumber == 1)
														  .OrderBy(t => t.FixedDisplayOrder));
					FormSection.FormFields2.AddRange(FormFieldList.FindAll(t => t.SectionID == FormSection.SectionID && t.ColumnNumber == 2)
																.OrderBy(t => t.FixedDisplayOrder));
					FormSection.FormFields3.AddRange(FormFieldList.FindAll(t => t.SectionID == FormSection.SectionID && t.ColumnNumber == 3)
																.OrderBy(t => t.FixedDisplayOrder));
				}
			}
			// The OrderBy above does not reorder SectionList, so each template's Sections keep
			// table order. Sections and fields are shared objects with the column lists filled
			// above.
			foreach (CFormTemplate FormTemplate in ReturnData)
			{
				FormTemplate.Fields.AddRange(FormFieldList.FindAll(o => o.TemplateID == FormTemplate.TemplateID));
				FormTemplate.Sections.AddRange(SectionList.FindAll(o => o.TemplateID == FormTemplate.TemplateID));
			}

			return ReturnData;
		}

		[Ignore] public List<CFormSection> Sections  { get; set; } = new List<CFormSection>();
		[Ignore] public List<CFormField> Fields   { get; set; } = new List<CFormField>();

		/// <summary>
		/// Every field with a positive FieldID in all three columns is checked without stopping
		/// early, so each field's IsNotFilled is refreshed. A template with no sections returns
		/// true.
		/// </summary>
		public bool IsFormTemplateFilled()
		{
			bool IsFormTemplateFilled = true;
			foreach (CFormSection FormSection in Sections)
			{
				foreach (CFormField FormField in FormSection.FormFields.Concat(FormSection.FormFields2).Concat(FormSection.FormFields3).Where(t => t.FieldID > 0))
				{
					FormField.CheckIfMandatoryFilled();
					IsFormTemplateFilled = !FormField.IsNotFilled && IsFormTemplateFilled;
				}
			}

			return IsFormTemplateFilled;
		}

		public static int NumberOfApiCalls = 1;

		public string TemplateName     { get; set; } = "";
		public bool AllowSavingDrafts  { get; set; } = true;

		[PrimaryKey, AutoIncrement, Column("_id")]
		public int? SQLiteID { get; set; }

		/// <summary>
		/// Fields, sections and options link to a template through TemplateID, not the local
		/// SQLiteID.
		/// </summary>
		public int TemplateID                      { get; set; }
		public int CategoryID                      { get; set; }
		public bool Deleted                        { get; set; }
		public bool Active                         { get; set; }
		public bool AllowCopyFromPriorForms        { get; set; }
		public bool AllowSignaturesAfterSubmit     { get; set; }
		public int ParentTemplateID                { get; set; }
		public int Version                               { get; set; }
		public eStatus Status                      { get; set; }
		public bool Scoring                        { get; set; }
	}

	/// <summary>
	/// A zero ID or a false ActiveOnly leaves that filter off in GetFromStorage.
	/// </summary>
	public class CFormTemplateSearchCriteria
	{
		public int SQLiteTemplateID = 0;
		public int TemplateID       = 0;
		public int CategoryID       = 0;
		public bool ActiveOnly      = false;
	}
}
