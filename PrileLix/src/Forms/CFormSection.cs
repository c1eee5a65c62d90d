/*
 * Stores one form section as a row of tFormSections, with its layout, padding, colour, scoring
 * weight and title. The three ignored field lists are not stored. CFormTemplate.GetFromStorage
 * fills them with the section's fields, one list per column, or all fields in the first list when
 * single-column view is on.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;

namespace PrileLix.Forms
{
	[Table("tFormSections")]
	public class CFormSection
	{
		/// <summary>
		/// The values are stored as integers in the section row, so existing numbers must not be
		/// renumbered.
		/// </summary>
		public enum eColumnLayout
		{
			SINGLE_COLUMN = 1,
			TWO_COL_50_50 = 2,
			THREE_COL_33_33_33   = 3,
			TWO_COL_33_66 = 4,
			TWO_COL_66_33 = 5,
			TWO_COL_25_75 = 6,
			TWO_COL_75_25 = 7,
			THREE_COL_50_25_25 = 8,
		}

		[PrimaryKey, AutoIncrement, Column("_id")]
		public int? SQLiteID { get; set; }

		public int SectionID             { get; set; }
		public int TemplateID            { get; set; }
		public bool Deleted              { get; set; }
		public bool Visible              { get; set; } = true;
		public int DisplayOrder          { get; set; }
		public string BackgroundColour   { get; set; } = "";
		public bool IsBannerSection      { get; set; }
		public decimal ScoreWeighting    { get; set; }
		public bool Scoring              { get; set; }
		public eColumnLayout ColumnLayout { get; set; } = eColumnLayout.SINGLE_COLUMN;
		public string PaddingTop         { get; set; } = "";
		public string PaddingLeft        { get; set; } = "";
		public string PaddingBottom      { get; set; } = "";
		public string PaddingRight       { get; set; } = "";
		public string Title              { get; set; } = "";
		/// <summary>
		/// DisplayOrder is zero-based, so 1 is added for display, and Title must be non-null.
		/// Example: DisplayOrder 0, Title "Safety", Scoring true and ScoreWeighting 25 give
		/// "Section 1  - Safety (25 %)". With no title and no scoring the result is "Section 1  "
		/// with trailing spaces.
		/// </summary>
		public string TitleForDisplay    { get { return "Section " + (DisplayOrder+1).ToString() + " " + (Title.Trim().Length > 0 ? " - " + Title : "") + " " + (Scoring && ScoreWeighting > 0 ? "(" + ScoreWeighting.ToString("N0")  + " %)" : ""); } }

		/// <summary>
		/// Column 1, or every field of the section when single-column view is active. FormFields2
		/// and FormFields3 hold columns 2 and 3.
		/// </summary>
		[Ignore]
		public List<CFormField> FormFields  { get; set; } = new List<CFormField>();
		[Ignore]
		public List<CFormField> FormFields2 { get; set; } = new List<CFormField>();
		[Ignore]
		public List<CFormField> FormFields3 { get; set; } = new List<CFormField>();
	}
}
