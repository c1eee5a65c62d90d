/*
 * Represents one selectable option of a form drop-down field, stored as a row of
 * tFormFieldDropDownOptions. The static converters build options in memory from employee, contact
 * and job records. They copy the source identifiers into the ignored properties, so a chosen
 * option can be traced back to its record without those values being saved.
 */
using FFImageLoading.Forms;
using PrileLix.Model;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrileLix.Forms
{
	[Table("tFormFieldDropDownOptions")]
	public class CFormFieldDropDownOption
	{
		[PrimaryKey, AutoIncrement, Column("_id")]
		public int? SQLiteID { get; set; }

		public int OptionID { get; set; }
		public int FieldID { get; set; }
		public int TemplateID { get; set; }
		public string Text { get; set; } = "";
		public bool Deleted { get; set; }
		/// <summary>
		/// Defaults to 99 whenever the API data or a converter leaves the order unset.
		/// </summary>
		public int DisplayOrder { get; set; } = 99;
		public decimal? Value { get; set; }

		/// <summary>
		/// These identifiers are not columns, so they are lost on any save and reload and exist
		/// only on options built by the converters below.
		/// </summary>
		[Ignore] public int EquipmentID { get; set; }
		[Ignore] public string EmpNo { get; set; } = "";
		[Ignore] public int ContactID { get; set; }
		[Ignore] public string Username { get; set; } = "";
		[Ignore] public string Job { get; set; } = "";

		public static CFormFieldDropDownOption ConvertEmployee(CEmployee Employee)
		{
			// The text reads "LastName, FirstName", and the username is kept so signature options
			// can be matched by username.
			return new CFormFieldDropDownOption {
												Text     = Employee.LastName + ", " + Employee.FirstName,
												EmpNo    = Employee.HREmpNo,
												Username = Employee.Username
											};
		}

		public static CFormFieldDropDownOption ConvertContact(PrileLix.Contacts.CContact Contact)
		{
			// CompanyName must be non-null because its Length is read. It is added in brackets
			// only when non-empty, so a contact with no company shows just the full name. A null
			// ExternalID becomes "".
			return new CFormFieldDropDownOption {
					Text = Contact.FullName + (Contact.CompanyName.Length > 0 ? " (" + Contact.CompanyName + ")" : ""),
					ContactID = Contact.ContactID,
					EmpNo = Contact.ExternalID ?? "",
				};
		}

		public static CFormFieldDropDownOption ConvertJob(CJob Job)
		{
			// The text reads "JobNumber - JobName", and the bare job number is kept in Job for
			// lookups.
			return new CFormFieldDropDownOption {
												Text   = Job.JobNumber + " - " + Job.JobName,
												Job = Job.JobNumber
											};
		}
	}
}
