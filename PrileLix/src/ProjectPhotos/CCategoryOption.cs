/*
 * Builds the list of photo-category choices, pairing each CProjectPhoto.eCategory value listed
 * here with its display text from CProjectPhoto.GetCategoryText. Each call creates a new list in
 * the order the entries are written, so it can back a picker or similar selector.
 */
using Xamarin.Forms;
using System.Collections.Generic;

namespace PrileLix.ProjectPhotos
{
    public class CCategoryOption
    {
        /// <summary>
        /// Defaults to an empty string, so a new option has no null label before it is filled in.
        /// </summary>
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// When not set, this holds the enum's default value.
        /// </summary>
        public CProjectPhoto.eCategory Category { get; set; }

        /// <summary>
        /// A new list is built on every call, so a caller may sort or remove entries without
        /// affecting other callers.
        /// </summary>
        public static List<CCategoryOption> GetCategoryOptionList()
        {
            List<CCategoryOption> newList = new List<CCategoryOption>();
            // The label comes from GetCategoryText rather than a literal, so it matches the
            // category text used elsewhere; a category gets an option only if a line here adds it.
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Construction_Photos), Category = CProjectPhoto.eCategory.Construction_Photos });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Daily_Job_Logs), Category = CProjectPhoto.eCategory.Daily_Job_Logs });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Deliveries_and_Pickups), Category = CProjectPhoto.eCategory.Deliveries_and_Pickups });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Estimating_Site_Visits), Category = CProjectPhoto.eCategory.Estimating_Site_Visits });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Existing_Conditions), Category = CProjectPhoto.eCategory.Existing_Conditions });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Inspection_Photos), Category = CProjectPhoto.eCategory.Inspection_Photos });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Marketing), Category = CProjectPhoto.eCategory.Marketing });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Operations_and_Maintenance), Category = CProjectPhoto.eCategory.Operations_and_Maintenance });
            newList.Add(new CCategoryOption() { DisplayName = CProjectPhoto.GetCategoryText(CProjectPhoto.eCategory.Progress_Report_Photos), Category = CProjectPhoto.eCategory.Progress_Report_Photos });

            return newList;
        }
    }
}
