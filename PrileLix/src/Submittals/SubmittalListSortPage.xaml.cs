/*
 * Presents a modal page that edits a CSortingCriteria for a submittal list. Two pickers choose the
 * sort field and direction. A company picker sets one company filter, and two multi-select pages
 * set the status and type filters. Each filter opens its own modal selection page, and that page's
 * callback writes the choice straight into SortCriteria, so the caller's instance changes as soon
 * as a choice is made. Apply passes that same instance to onSelected and closes the page, while
 * Back only closes it. Busy.IsPageBusy makes every handler ignore a tap that arrives while another
 * is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PrileLix.Model;
using PrileLix.View;
using PrileLix.Utility;
using PrileLix.Contacts;

namespace PrileLix.Submittals
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmittalListSortPage : ContentPage
    {
        /// <summary>
        /// Shared busy flags. Each handler returns at once while IsPageBusy is set, which stops a
        /// double tap from pushing two modals or popping twice.
        /// </summary>
        public CBusy Busy { get; set; } = new CBusy();

        /// <summary>
        /// The default instance is replaced by the constructor argument, so the page edits the
        /// caller's object by reference.
        /// </summary>
        public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();

        /// <summary>
        /// Set only by the three-argument constructor; with the one-argument constructor both
        /// callbacks stay null.
        /// </summary>
        private readonly Action onCancel;
        private readonly Action<object> onSelected;

        public SubmittalListSortPage(CSortingCriteria SortCriteria)
        {
            // Must run first so that SortByPicker, SortOrderPicker and LoadingIndicator exist
            // before the code below uses them.
            InitializeComponent();
            this.SortCriteria = SortCriteria;

            // Sort-field choices. The initial selection below is found by Name, not by ObjectID.
            List<CGenericSelectionObject> ItemSources = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject
                {
                    ObjectID = 6,
                    Name = "Doc Number"
                },
                new CGenericSelectionObject
                {
                    ObjectID = 7,
                    Name = "Description"
                },
                new CGenericSelectionObject
                {
                    ObjectID = 8,
                    Name = "Returned Due Date"
                }
            };

            this.SortByPicker.ItemsSource = ItemSources;
            // The current sorting type is turned into display text and looked up among the
            // picker's item texts. If no item matches, IndexOf yields -1 and the picker starts
            // with nothing selected.
            this.SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

            List<CGenericSelectionObject> OrderSources = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject
                {
                    ObjectID = 1,
                    Name = "Ascending"
                },
                new CGenericSelectionObject
                {
                    ObjectID = 0,
                    Name = "Descending"
                }
            };

            this.SortOrderPicker.ItemsSource = OrderSources;
            // Direction is also matched by text: IsAscending true selects "Ascending", and false
            // selects "Descending".
            this.SortOrderPicker.SelectedIndex = this.SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");



            // Bindings on the page resolve against the page itself, so they reach Busy and
            // SortCriteria.
            this.BindingContext = this;
        }

        /// <summary>
        /// Chains to the one-argument constructor, so the pickers and binding context are set up
        /// before the callbacks are stored.
        /// </summary>
        public SubmittalListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected) : this(SortCriteria)
        {
            this.onCancel = onCancel;
            this.onSelected = onSelected;
        }

        /// <summary>
        /// Opens a single-choice list of companies for the job in SortCriteria. The chosen company
        /// is written to SortCriteria.Company inside the selection callback, not in this method
        /// body.
        /// </summary>
        public async void CompanyLabel_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;
            // The indicator covers the API fetch and is hidden again once the selection page has
            // been pushed.
            ShowLoadingIndicator();

            Busy.IsUserInModal = true;
            List<CGenericSelectionObject> CompanyGenericOptions = new List<CGenericSelectionObject>();
            // ObjectID 0 marks the clear option, and the callback below treats any ID of 0 or less
            // as clearing the company filter.
            CompanyGenericOptions.Add(new CGenericSelectionObject { Name = "-- Clear Selection --", Description = "", ObjectID = 0 });

            // The list is refreshed from the API first and then read back from storage, so this
            // await has to finish before GetFromStorage runs.
            await CCompany.GetFromAPI(SortCriteria.Job);

            foreach (CCompany contact in CCompany.GetFromStorage(SortCriteria.Job))
            {
                CompanyGenericOptions.Add(new CGenericSelectionObject { Name = contact.CompanyName, Description = "", ObjectID = contact.CompanyID });
            }

            // The whole list is sorted by Name, so the clear option lands wherever its text sorts
            // and is not pinned to the top.
            CompanyGenericOptions = CompanyGenericOptions.OrderBy(t => t.Name).ToList();

            // PushModalAsync completes once the page is shown, so the indicator and busy flag
            // below are reset while the user is still choosing.
            await Navigation.PushModalAsync(new GenericSelectionPage(CompanyGenericOptions, true, "Select Company", async () =>
            {
                await Navigation.PopModalAsync(false);

            }, async item =>
            {
                CGenericSelectionObject Item = (CGenericSelectionObject)item;

                // A null item leaves the company filter unchanged.
                if (Item == null)
                {
                    return;
                }

                CCompany temp = new CCompany { CompanyID = Item.ObjectID, CompanyName = Item.Name };

                // For example, choosing a company with ID 42 stores a CCompany with ID 42 and that
                // name. Choosing the clear row (ID 0) stores a new, empty CCompany.
                if (temp.CompanyID > 0)
                {
                    SortCriteria.Company = temp;
                }
                else
                {
                    SortCriteria.Company = new CCompany();
                }
            }));

            HideLoadingIndicator();
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Opens a multi-select list of the seven submittal statuses, ticks those already in
        /// SubmittalConsultantStauses, and merges the result back when the user confirms.
        /// </summary>
        private async void StatusFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            List<CGenericSelectionObject> ItemSources = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Not_Set.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Not_Set
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Reviewed_as_Submitted.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Reviewed_as_Submitted
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Reviewed_as_Noted.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Reviewed_as_Noted
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Revise_and_Resubmit.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Revise_and_Resubmit
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Rejected.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Rejected
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.For_Information.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.For_Information
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittalRevision.eStatus.Not_Reviewed.ToString()),
                    ObjectID = (int)CSubmittalRevision.eStatus.Not_Reviewed
                }
            };

            // First throws if a stored status is not one of the seven listed above, so the
            // criteria may hold only these values.
            foreach (CSubmittalRevision.eStatus Status in SortCriteria.SubmittalConsultantStauses)
            {
                ItemSources.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }


            await Navigation.PushModalAsync(new GenericMultiSelectPage(ItemSources, true, "Select Statuses", async () =>
            {
                await Navigation.PopModalAsync(false);

            }, async item =>
            {

                // Merges by ObjectID: an unticked item is removed, and a ticked item is added only
                // if it is absent, so no duplicates are added. For example, with [Rejected]
                // stored, unticking Rejected and ticking Not_Reviewed gives [Not_Reviewed].
                foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                {
                    if (SortCriteria.SubmittalConsultantStauses.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.SubmittalConsultantStauses.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    if (!SortCriteria.SubmittalConsultantStauses.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.SubmittalConsultantStauses.Add((CSubmittalRevision.eStatus)Item.ObjectID);
                    }
                }

                // The list was edited in place, which raises no property change of its own, so
                // this runs after the merge so that it sees the finished list.
                SortCriteria.TriggerAllPropertiesChanged();
            }));

            // Cleared as soon as the modal is shown; the merge happens later, in the callback.
            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Follows the same flow as the status filter, but over the eleven submittal types and
        /// SubmittalTypes.
        /// </summary>
        private async void TypeFilter_Tapped(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            List<CGenericSelectionObject> ItemSources = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Unassigned.ToString()),
                    ObjectID = (int)CSubmittal.eType.Unassigned,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Sample.ToString()),
                    ObjectID = (int)CSubmittal.eType.Sample,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Product_Data.ToString()),
                    ObjectID = (int)CSubmittal.eType.Product_Data,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Shop_Drawings.ToString()),
                    ObjectID = (int)CSubmittal.eType.Shop_Drawings,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Closeout_Documentation.ToString()),
                    ObjectID = (int)CSubmittal.eType.Closeout_Documentation,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Mockup.ToString()),
                    ObjectID = (int)CSubmittal.eType.Mockup,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Plan.ToString()),
                    ObjectID = (int)CSubmittal.eType.Plan,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Calibration_Data.ToString()),
                    ObjectID = (int)CSubmittal.eType.Calibration_Data,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Test_Results.ToString()),
                    ObjectID = (int)CSubmittal.eType.Test_Results,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.Schedule.ToString()),
                    ObjectID = (int)CSubmittal.eType.Schedule,
                },
                new CGenericSelectionObject
                {
                    Name = CFunctions.ConvertEnumToFriendlyText(CSubmittal.eType.BIM.ToString()),
                    ObjectID = (int)CSubmittal.eType.BIM,
                },
            };

            // As with statuses, every stored type must be one of the eleven above, or First
            // throws.
            foreach (CSubmittal.eType Status in SortCriteria.SubmittalTypes)
            {
                ItemSources.First(t => t.ObjectID == (int)Status).IsSelected = true;
            }


            await Navigation.PushModalAsync(new GenericMultiSelectPage(ItemSources, true, "Select Types", async () =>
            {
                await Navigation.PopModalAsync(false);

            }, async item =>
            {

                // The same merge rule applies as for statuses: remove items that were unticked and
                // add ticked items that are missing.
                foreach (CGenericSelectionObject Item in (List<CGenericSelectionObject>)item)
                {
                    if (SortCriteria.SubmittalTypes.Exists(t => (int)t == Item.ObjectID) && !Item.IsSelected)
                    {
                        SortCriteria.SubmittalTypes.RemoveAll(t => (int)t == Item.ObjectID);
                    }

                    if (!SortCriteria.SubmittalTypes.Exists(t => (int)t == Item.ObjectID) && Item.IsSelected)
                    {
                        SortCriteria.SubmittalTypes.Add((CSubmittal.eType)Item.ObjectID);
                    }
                }

                SortCriteria.TriggerAllPropertiesChanged();
            }));

            Busy.IsPageBusy = false;
        }

        #region Loading Indicator

        /// <summary>
        /// Used only by the company handler, around its API call.
        /// </summary>
        public void ShowLoadingIndicator()
        {

            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;


        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;

        }

        #endregion

        /// <summary>
        /// Hands the edited criteria to onSelected and then closes this modal; if there is no
        /// callback, it only closes.
        /// </summary>
        private async void ApplyButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            // Invoked before the pop, so the caller receives the criteria while this page is still
            // on the modal stack.
            onSelected?.Invoke(SortCriteria);

            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }

        /// <summary>
        /// Closes without calling any callback. Changes the filter pages have already written into
        /// SortCriteria stay on the caller's object.
        /// </summary>
        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            if (Busy.IsPageBusy)
            {
                return;
            }

            Busy.IsPageBusy = true;

            await Navigation.PopModalAsync(false);

            Busy.IsPageBusy = false;
        }
    }
}
