/*
 * Wraps a named, described item with an ID, a type tag and a bindable selection flag, raising
 * PropertyChanged when IsSelected is set so bound views can refresh. GetProjectSelectionList turns
 * a project list into these items.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace PrileLix.Model
{
    public class CGenericSelectionObject : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";                

        public int ObjectID { get; set; }
        public eGenericSelectionType ObjectType { get; set;  }

        private bool _isSelected { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            // Raises the event on every assignment, even when the value does not change.
            set { _isSelected = value; RaisePropertyChanged("IsSelected"); }
        }

        public enum eGenericSelectionType { NotSet=0, CostCode=1, Company=2, Project=3, Form=4, Equipment=5, Job=6 };

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With the default empty name, listeners treat the notification as covering all
        /// properties.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void TriggerAllPropertiesChanged()
		{
			// This event is null first and will throw an error unless this check is in place
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
		}

        /// <summary>
        /// Copies number, name and ID for each project in list order; ObjectType stays NotSet and
        /// IsSelected stays false, and an empty input gives an empty list.
        /// </summary>
        public static List<CGenericSelectionObject> GetProjectSelectionList(List<PrileLix.Punchlist.CProject> ProjectList)
        {
            var Results = new List<CGenericSelectionObject>();
            foreach(var Project in ProjectList)
            {
                CGenericSelectionObject GSO = new CGenericSelectionObject();
                GSO.Name = Project.ProjectNumber;
                GSO.Description = Project.ProjectName;
                GSO.ObjectID = Project.ProjectID;
                Results.Add(GSO);
            }

            return Results;
        }
    }
}
