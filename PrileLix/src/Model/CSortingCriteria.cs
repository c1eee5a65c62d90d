/*
 * Holds the sort and filter choices for lists of project records: a sort field and direction, a
 * job, a company, and one selection list per record kind (deficiencies, submittals, drawings,
 * RFIs, photos, forms, site instructions, change notices, commitment items). Each list is paired
 * with two read-only properties that turn its count into prompt text and a text colour for a
 * picker. Picker selections arrive through write-only setters that map an ObjectID onto the sort
 * type or direction. Bindings hear about a new Company at once; every other change reaches them
 * only when TriggerAllPropertiesChanged is called.
 */
using PrileLix.Contacts;
using PrileLix.Drawings;
using PrileLix.Forms;
using PrileLix.Punchlist;
using PrileLix.RFIs;
using PrileLix.SiteInstructions;
using PrileLix.Submittals;
using PrileLix.VariablePurchaseOrders;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using static PrileLix.CCNs.CContemplatedChangeNotice;

namespace PrileLix.Model
{
	public class CSortingCriteria : System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// The numeric order matters because SelectedType casts ObjectID straight to this enum:
		/// Not_Set is 0, Status 1, DateCreated 2, and so on. Inserting or reordering members
		/// changes what a stored or picked ID means.
		/// </summary>
		public enum eSortingType
		{
			Not_Set,
			Status,
			DateCreated,
			Company,
			AreaItem,
			DatabaseID,
			Document_Number,
			Description,
			ReturnedDueDate,
			DrawingDate,
			Date,
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Only the Company setter calls this. The default empty name, like null, tells binding
		/// listeners to re-read every property.
		/// </summary>
		protected void RaisePropertyChanged(string propertyName = "")
		{
			if (PropertyChanged != null)
			{
				PropertyChanged!.Invoke(this,
					  new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
		/// <summary>
		/// Use this after changing plain auto-properties or the contents of the filter lists. Their
		/// setters raise nothing, so the count-based Text and TextColour properties only refresh on
		/// this broad notification.
		/// </summary>
		public void TriggerAllPropertiesChanged()
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));
		}
		#region Properties
		/// <summary>
		/// Defaults to descending order, newest first when combined with the DateCreated default
		/// below.
		/// </summary>
		public bool IsAscending { get; set; } = false;
		public eSortingType SortingType { get; set; } = eSortingType.DateCreated;
		public string Job { get; set; } = "";
		/// <summary>
		/// This is the backing store for Company. It starts as an empty CCompany rather than null,
		/// so reading Company never returns null unless null is assigned.
		/// </summary>
		private PrileLix.Contacts.CCompany _company { get; set; } = new CCompany();
		public PrileLix.Contacts.CCompany Company
		{
			get { return _company; }
			set { _company = value; RaisePropertyChanged("Company"); }
		}

		/// <summary>
		/// The filter lists are replaced or mutated freely; nothing here watches them. An empty
		/// list is what the Text and TextColour pairs treat as no selection.
		/// </summary>
		public List<PrileLix.Punchlist.CDeficiency.eDeficiencyStatus> DeficiencyStatuses { get; set; } = new List<PrileLix.Punchlist.CDeficiency.eDeficiencyStatus>();
		/// <summary>
		/// For example, three chosen statuses give "3 Items Selected". An empty list gives the
		/// prompt "Tap to select...".
		/// </summary>
		public string DeficiencyStatusText
		{
			get
			{
				if (DeficiencyStatuses.Count > 0)
					return $"{DeficiencyStatuses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		/// <summary>
		/// This is the colour name for the label above: "Black" once something is chosen, "Gray"
		/// while the prompt is showing.
		/// </summary>
		public string DeficiencyStatusTextColour
		{
			get
			{
				if (DeficiencyStatuses.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		public List<PrileLix.Submittals.CSubmittal.eType> SubmittalTypes { get; set; } = new List<PrileLix.Submittals.CSubmittal.eType>();
		public string SubmittalTypeText
		{
			get
			{
				if (SubmittalTypes.Count > 0)
					return $"{SubmittalTypes.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string SubmittalTypeTextColour
		{
			get
			{
				if (SubmittalTypes.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		/// <summary>
		/// Every Text/TextColour pair below follows the same count rule as the deficiency pair.
		/// Only the list each one reads differs.
		/// </summary>
		public List<PrileLix.Submittals.CSubmittalRevision.eStatus> SubmittalConsultantStauses { get; set; } = new List<PrileLix.Submittals.CSubmittalRevision.eStatus>();
		public string SubmittalConsultantStausesText
		{
			get
			{
				if (SubmittalConsultantStauses.Count > 0)
					return $"{SubmittalConsultantStauses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string SubmittalConsultantStausesTextColour
		{
			get
			{
				if (SubmittalConsultantStauses.Count > 0)
					return "Black";
				return "Gray";
			}
		}
		/// <summary>
		/// This is a plain flag with no paired text. Like the other auto-properties, setting it
		/// raises no change event.
		/// </summary>
		public bool VerificationDocumentsOnly { get; set; } = false;

		public List<PrileLix.Drawings.CDrawingSet> DrawingSets { get; set; } = new List<PrileLix.Drawings.CDrawingSet>();
		public string DrawingSetsText
		{
			get
			{
				if (DrawingSets.Count > 0)
					return $"{DrawingSets.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string DrawingSetsTextColour
		{
			get
			{
				if (DrawingSets.Count > 0)
					return "Black";
				return "Gray";
			}
		}
		public bool ShowInactiveDrawings { get; set; } = false;

		public List<PrileLix.RFIs.CRFI.eStatus> RFIStatuses { get; set; } = new List<PrileLix.RFIs.CRFI.eStatus>();
		public string RFIStausesText
		{
			get
			{
				if (RFIStatuses.Count > 0)
					return $"{RFIStatuses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string RFIStausesTextColour
		{
			get
			{
				if (RFIStatuses.Count > 0)
					return "Black";
				return "Gray";
			}
		}
		public List<PrileLix.RFIs.CRFI.eType> RFITypes { get; set; } = new List<PrileLix.RFIs.CRFI.eType>();
		public string RFITypesText
		{
			get
			{
				if (RFITypes.Count > 0)
					return $"{RFITypes.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string RFITypesTextColour
		{
			get
			{
				if (RFITypes.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		public List<PrileLix.ProjectPhotos.CProjectPhoto.eCategory> PhotoCategories { get; set; } = new List<PrileLix.ProjectPhotos.CProjectPhoto.eCategory>();
		public string PhotoCategoriesText
		{
			get
			{
				if (PhotoCategories.Count > 0)
					return $"{PhotoCategories.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string PhotoCategoriesTextColour
		{
			get
			{
				if (PhotoCategories.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		public List<PrileLix.Forms.CForm.eStatus> FormStatuses { get; set; } = new List<PrileLix.Forms.CForm.eStatus>();
		public string FormStatusesText
		{
			get
			{
				if (FormStatuses.Count > 0)
					return $"{FormStatuses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string FormStatusesTextColour
		{
			get
			{
				if (FormStatuses.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		public List<PrileLix.SiteInstructions.CSiteInstruction.eStatus> SiteInstructionStatuses { get; set; } = new List<PrileLix.SiteInstructions.CSiteInstruction.eStatus>();
		public string SiteInstructionStatusesText
		{
			get
			{
				if (SiteInstructionStatuses.Count > 0)
					return $"{SiteInstructionStatuses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string SiteInstructionStatusesTextColour
		{
			get
			{
				if (SiteInstructionStatuses.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		/// <summary>
		/// The list is typed with the fully qualified name even though the file also imports
		/// CContemplatedChangeNotice statically.
		/// </summary>
		public List<PrileLix.CCNs.CContemplatedChangeNotice.eStatus> CCNStatuses { get; set; } = new List<PrileLix.CCNs.CContemplatedChangeNotice.eStatus>();
		public string CCNSatusesText
		{
			get
			{
				if (CCNStatuses.Count > 0)
					return $"{CCNStatuses.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string CCNSatusesTextColour
		{
			get
			{
				if (CCNStatuses.Count > 0)
					return "Black";
				return "Gray";
			}
		}

		public List<PrileLix.VariablePurchaseOrders.CCommitmentItem.eItemType> CommitmentItemTypes { get; set; } = new List<PrileLix.VariablePurchaseOrders.CCommitmentItem.eItemType>();
		public string CommitmentItemTypesText
		{
			get
			{
				if (CommitmentItemTypes.Count > 0)
					return $"{CommitmentItemTypes.Count.ToString()} Items Selected";
				return "Tap to select...";
			}
		}
		public string CommitmentItemTypesTextColour
		{
			get
			{
				if (CommitmentItemTypes.Count > 0)
					return "Black";
				return "Gray";
			}
		}
		#endregion
		#region Ugly code below. Cosider this your warning. :)
		/// <summary>
		/// This setter is write-only, so a binding can push a picker's chosen item in but never
		/// read one back. A null item leaves the current SortingType unchanged.
		/// </summary>
		public CGenericSelectionObject SelectedType
		{
			// The cast does no range check. An ObjectID of 2 becomes DateCreated, while an ID
			// outside the enum is stored as is, and GetSortingTypeText then labels it "".
			set { SortingType = (value != null ? (eSortingType)value.ObjectID : this.SortingType); }
		}
		/// <summary>
		/// This is write-only like SelectedType. A null selection keeps the current direction, and
		/// otherwise the item's ObjectID is converted to a bool that becomes IsAscending.
		/// </summary>
		public CGenericSelectionObject SelectedOrder
		{
			set { IsAscending = (value != null ? Convert.ToBoolean(value.ObjectID) : this.IsAscending); }
		}
		#endregion
		#region Misc
		/// <summary>
		/// Maps a sort type to its display label, for example Document_Number to the shortened "Doc
		/// Number".
		/// </summary>
		public static string GetSortingTypeText(eSortingType SortingType)
		{
			switch (SortingType)
			{
				case eSortingType.Not_Set:
					return "Not Set";
				case eSortingType.Status:
					return "Status";
				case eSortingType.DateCreated:
					return "Date Created";
				case eSortingType.Company:
					return "Company";
				case eSortingType.AreaItem:
					return "Area Item";
				case eSortingType.DatabaseID:
					return "Database ID";
				case eSortingType.Document_Number:
					return "Doc Number";
				case eSortingType.Description:
					return "Description";
				case eSortingType.ReturnedDueDate:
					return "Returned Due Date";
				case eSortingType.DrawingDate:
					return "Drawing Date";
				case eSortingType.Date:
					return "Date";
				// This case is reached only for numeric values that are not declared members, such
				// as those produced by the unchecked cast in SelectedType.
				default:
					return "";
			}
		}
		#endregion		
	}
}
