/*
 * Lets the user edit a drawing-list sorting criteria: the sort-field and sort-order pickers are
 * preset from it, while the inactive-drawings switch and the drawing-set multi-select write into
 * it directly. Apply hands the criteria to the caller's callback and then closes the page with
 * PopModalAsync, so the page is meant to be shown modally. The tap and button handlers share the
 * Busy flag, so while one of them is running the others return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;

namespace PrileLix.Drawings
{
    /// <summary>
    /// View for DrawingListSortPage.xaml
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrawingListSortPage : ContentPage
    {
        #region Global Utility
        private readonly Action onCancel = null;
        private readonly Action<object> onSelected = null;
        #endregion

        #region Global Utility
        public CBusy Busy { get; set; } = new CBusy();
        #endregion

        #region Constructor
        /// <summary>
        /// Chains to the one-argument constructor first, so the pickers are set up before the
        /// callbacks are stored.
        /// </summary>
        public DrawingListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected) : this(SortCriteria) => (this.onCancel, this.onSelected) = (onCancel, onSelected);
        #endregion

        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();

        public DrawingListSortPage(CSortingCriteria SortCriteria)
        {
            InitializeComponent();

            this.SortCriteria = SortCriteria;

            var GenericCollection = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject { ObjectID = 6, Name = "Doc Number"        },
                new CGenericSelectionObject { ObjectID = 9, Name = "Drawing Date"     },
            };
            this.SortByPicker.ItemsSource = GenericCollection;
            // Matches the criteria's sorting type by its display text; if no item matches, IndexOf
            // returns -1 and the picker shows no selection.
            this.SortByPicker.SelectedIndex = this.SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

            var GenericOrderCollection = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject { ObjectID = 1, Name = "Ascending"},
                new CGenericSelectionObject { ObjectID = 0, Name = "Descending" },
            };
            this.SortOrderPicker.ItemsSource = GenericOrderCollection;
            // Uses the same text matching for the order: a true IsAscending selects "Ascending",
            // false selects "Descending".
            this.SortOrderPicker.SelectedIndex = this.SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");

            // Makes bindings in the XAML resolve against this page's own properties.
            BindingContext = this;
        }

        /// <summary>
        /// Writes into the criteria on each toggle, without waiting for Apply.
        /// </summary>
        private void ShowInactiveDrawings_Toggled(object sender, ToggledEventArgs e) => this.SortCriteria.ShowInactiveDrawings = this.ShowInactiveDrawings.IsToggled;

        private async void SetsFilter_Tapped(object sender, EventArgs e)
        {
            // Ignores repeated taps while a previous handler is still running.
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;

            var DrawingSetSelection = new List<CGenericSelectionObject>();

            // Offers only the sets of the criteria's job, active sets first and then sorted by
            // name.
            var DrawingSets = CDrawingSet
                .GetFromStorage()
                .Where(t => t.Job == this.SortCriteria.Job)
                .OrderByDescending(t => t.IsActive)
                .ThenBy(t => t.Name).ToList();

            foreach (var Set in DrawingSets)
                    DrawingSetSelection.Add(new CGenericSelectionObject { Name = Set.Name + (Set.IsActive == false ? " [Inactive]" : ""), ObjectID = (int)Set.SetID });

            // Pre-checks the sets already in the criteria, so the multi-select opens showing the
            // current filter.
            foreach (var Selection in DrawingSetSelection.Where(t => this.SortCriteria.DrawingSets.Exists(Set => t.ObjectID == Set.SetID)))
                Selection.IsSelected = true;

            await this.Navigation.PushModalAsync(new GenericMultiSelectPage(DrawingSetSelection, true, "Select Statuses", async () => await this.Navigation.PopModalAsync(false), async (item) =>
            {
                // Reconciles the returned choices with the criteria; for example, with sets 3 and
                // 5 in the criteria, unchecking 5 and checking 7 removes 5, adds 7 and leaves 3.
                foreach (var Item in (List<CGenericSelectionObject>)item)
                {
                    if (this.SortCriteria.DrawingSets.Exists(t => t.SetID == Item.ObjectID) && !Item.IsSelected)
                        this.SortCriteria.DrawingSets.RemoveAll(t => t.SetID == Item.ObjectID);

                    if (!this.SortCriteria.DrawingSets.Exists(t => t.SetID == Item.ObjectID) && Item.IsSelected)
                        this.SortCriteria.DrawingSets.Add(DrawingSets.Where(t => t.SetID == Item.ObjectID).Single());
                }
                // Called once, after all additions and removals are done.
                this.SortCriteria.TriggerAllPropertiesChanged();
            }));

            // Runs as soon as the multi-select page has been pushed.
            Busy.IsPageBusy = false;
        }

        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;
            Busy.IsPageBusy = true;

            // onSelected is null when the one-argument constructor was used, and then nothing is
            // called.
            onSelected?.Invoke(this.SortCriteria);

            await this.Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
                return;

            Busy.IsPageBusy = true;
            
            // Closes the modal without calling onSelected.
            await this.Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        /******************************************************
         *  Event: Page Appearing
         ******************************************************/
        protected override void OnAppearing() => CDevice.IsOnAppearingAllowedToExecute = true;
    }
}
