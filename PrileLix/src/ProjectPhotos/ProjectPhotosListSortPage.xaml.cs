/*
 * Lets the user edit a sorting-criteria object: the sort field, the sort order, and a set of photo
 * categories chosen on a nested multi-select page. The constructor fills both pickers and selects
 * the entries that match the criteria it is given. Category choices are written straight into that
 * same criteria object. Apply passes the object to the onSelected callback and closes the modal,
 * while Back only closes it. A shared busy flag ignores taps while a handler is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.ProjectPhotos
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectPhotosListSortPage : ContentPage
    {       
        Action onCancel;
        Action<object> onSelected;
        /// <summary>
        /// Chains to the single-argument constructor first, so the pickers are filled before the
        /// callbacks are stored.
        /// </summary>
        public ProjectPhotosListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected) : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }
        public CBusy Busy { get; set; } = new CBusy();
        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();
        public ProjectPhotosListSortPage(CSortingCriteria SortCriteria) 
        {
            InitializeComponent();
            this.SortCriteria = SortCriteria;

            var SortByList = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject(){ObjectID = 2, Name = "Date Created" },
            };
            SortByPicker.ItemsSource = SortByList;
            // Matches by display text. If the criteria's sort type has no matching entry, IndexOf
            // returns -1 and the picker shows no selection.
            SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(SortCriteria.SortingType));

            var SortOrder = new List<CGenericSelectionObject>()
            {
                new CGenericSelectionObject(){ObjectID = 1, Name = "Ascending" },
                new CGenericSelectionObject(){ObjectID = 0, Name = "Descending" },
            };
            SortOrderPicker.ItemsSource = SortOrder;
            // The ObjectID values 1 and 0 mirror IsAscending being true or false.
            SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(SortCriteria.IsAscending ? "Ascending" : "Descending");

            BindingContext = this;
        }

        private async void CategoryFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            
            //format data to show
            var itemsToShow = new List<CGenericSelectionObject>();
            // Builds one entry for every category enum value, so each stored category below has an
            // entry to mark.
            foreach (CProjectPhoto.eCategory item in Enum.GetValues(typeof(CProjectPhoto.eCategory)))
            {
                itemsToShow.Add(new CGenericSelectionObject() { Name = CProjectPhoto.GetCategoryText(item), ObjectID = (int)item });
            }
            foreach (var Status in SortCriteria.PhotoCategories)
            {
                itemsToShow.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }
            Action onCancel = async () =>
            {
                await Navigation.PopModalAsync(false);
            };
            // Syncs the stored categories with the returned list: deselected ones are removed and
            // newly selected ones are added. For example, stored {A} with A cleared and B ticked
            // becomes {B}. The Exists checks keep duplicates out.
            Action<object> onSelected = async (item) =>
            {
                foreach (var Item in ((List<CGenericSelectionObject>)item))
                {
                    if (SortCriteria.PhotoCategories.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.PhotoCategories.RemoveAll(t => (int)t == Item.ObjectID);
                    }
                    if (!SortCriteria.PhotoCategories.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.PhotoCategories.Add((CProjectPhoto.eCategory)Item.ObjectID);
                    }
                }                                

                // Raises change notifications so anything bound to the criteria refreshes.
                SortCriteria.TriggerAllPropertiesChanged();
            };
            

            // The push finishes once the page is shown, so the busy flag clears while the category
            // page is still open.
            await Navigation.PushModalAsync(new GenericMultiSelectPage(itemsToShow, true, "Select Categories", onCancel, onSelected));

            Busy.IsPageBusy = false;
        }
        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            // Hands over the same instance this page edited, before the modal is popped.
            onSelected(SortCriteria);

            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        protected override void OnAppearing()
        {
            CDevice.IsOnAppearingAllowedToExecute = true;
        }
    }
}
