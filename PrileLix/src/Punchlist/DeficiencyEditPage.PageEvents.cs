/*
 * Handles the deficiency edit page's events: appearance, list and picker fixes, the loading
 * indicator and the root-cause checkbox. On appearing, it subscribes to results sent back from the
 * generic selection page and the contact selection page, and writes them onto SelectedDeficiency.
 * It then refreshes previews of images not yet uploaded and requests the deficiency's images. The
 * flags on Utility.CDevice and Busy decide whether an appearance does this work.
 */
using PrileLix.Contacts;
using PrileLix.CustomControls;
using PrileLix.Model;
using PrileLix.View;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static PrileLix.Model.CGenericSelectionObject;

namespace PrileLix.Punchlist
{
    public partial class DeficiencyEditPage : BackButtonOverride
    {
        protected override async void OnAppearing()
        {
            // When the device flag is false, this appearance is skipped entirely and the flag is
            // re-armed, so only the next appearance does the work.
            if (!Utility.CDevice.IsOnAppearingAllowedToExecute)
            {
                Utility.CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

            // Subscriptions are made only when the page is not returning from a modal; a modal
            // return just clears the flag and skips re-subscribing.
            if (!Busy.IsUserInModal)
            {
                MessagingCenter.Subscribe<GenericSelectionPage, CGenericSelectionObject>(this, "GenericSelectionObjectPicked", (GenericSelectionPage Sender, CGenericSelectionObject SelectedObject) =>
                {
                    // GenericSelectionType is expected to be set before the selection page opens,
                    // and it decides which field the picked ObjectID fills.
                    if (GenericSelectionType == eGenericSelectionType.CostCode)
                    {
                        SelectedDeficiency.CostCode = SelectedProject.CostCodes.Find(o => o.SQLiteID == SelectedObject.ObjectID).CostCode; // Set Cost Code on Deficiency
                    }
                    else if (GenericSelectionType == eGenericSelectionType.Company)
                    {
                        SelectedDeficiency.SelectedCompany = SelectedProject.Companies.Find(o => o.SQLiteID == SelectedObject.ObjectID);
                        SelectedDeficiency.CompanyID = SelectedDeficiency.SelectedCompany.CompanyID;
                        SelectedDeficiency.CompanyName = SelectedDeficiency.SelectedCompany.CompanyName;
                    }

                    // Resetting to NotSet means a later pick made without a type set changes
                    // neither the cost code nor the company.
                    GenericSelectionType = eGenericSelectionType.NotSet; // Reset the type
                    SelectedDeficiency.TriggerAllPropertiesChanged();
                });

                MessagingCenter.Subscribe<ContactSelectPage, CContact>(this, "ContactSelected", (ContactSelectPage Sender, CContact SelectedContact) =>
                {
                    // FieldName routes the picked contact to one of four closure fields.
                    if (SelectedContact.FieldName == "WrittenBy")
                    {
                        SelectedDeficiency.ClosureWrittenByID = SelectedContact.ContactID;
                        // A ContactID above zero gives a display name such as "Jane Doe (Acme)".
                        // An ID of 0 or less stores that ID and sets the name to an empty string.
                        SelectedDeficiency.ClosureWrittenByName = SelectedContact.ContactID > 0 ? SelectedContact.FullName + " (" + SelectedContact.CompanyName + ")" : "";
                    }
                    if (SelectedContact.FieldName == "ApprovedBy")
                    {
                        SelectedDeficiency.ClosureApprovedByID = SelectedContact.ContactID;
                        SelectedDeficiency.ClosureApprovedByName = SelectedContact.ContactID > 0 ? SelectedContact.FullName + " (" + SelectedContact.CompanyName + ")" : "";
                    }
                    if (SelectedContact.FieldName == "CompletedBy")
                    {
                        SelectedDeficiency.ClosureCompletedByID = SelectedContact.ContactID;
                        SelectedDeficiency.ClosureCompletedByName = SelectedContact.ContactID > 0 ? SelectedContact.FullName + " (" + SelectedContact.CompanyName + ")" : "";
                    }
                    if (SelectedContact.FieldName == "ReviewedBy")
                    {
                        SelectedDeficiency.ClosureReviewedByID = SelectedContact.ContactID;
                        SelectedDeficiency.ClosureReviewedByName = SelectedContact.ContactID > 0 ? SelectedContact.FullName + " (" + SelectedContact.CompanyName + ")" : "";
                    }

                    // The UI only picks up the changed closure fields once this notification is
                    // raised.
                    SelectedDeficiency.TriggerAllPropertiesChanged();
                });
            }
            else
            {
                Busy.IsUserInModal = false; // Reset Flag (OnAppearing is called after BusyView.IsVisible = false, so we can't reset the flag after BusyView.IsVisible = false)
            }

            foreach (CDeficiencyImage DeficiencyImage in SelectedDeficiency.DeficiencyImageList) // Change It Back For Preview
            {
                // Images with an ID below 1 have no server record, so their preview is rebuilt
                // from the local file path.
                if (DeficiencyImage.DeficiencyImageID < 1)// Only For Unuploaded Images
                {
                    DeficiencyImage.ImageAttachment = Utility.CFileAttachment.GetFileAttachmentPreviewFromFilePath(DeficiencyImage.ImageAttachment.ImageFilePath);
                }
            }

            GetDeficiencyImagesFromApi();
        }

        private void ImagesListView_ItemTapped(object sender, ItemTappedEventArgs e) // Shows Highlighted Gray If Not Set Here - Xamarin Bug
        {
            ListView MyListView = (ListView)sender;
            MyListView.SelectedItem = null;
        }

        private void Picker_BindingContextChanged(object sender, EventArgs e) // Fix For Setting Index When In Listview
        {
            Picker Sender = (Picker)sender;
            // A negative index with a non-null SelectedItem means the binding set the item but not
            // its index.
            if (Sender.SelectedIndex < 0 && Sender.SelectedItem != null)
            {
                // The items are copied into a List so that Find can match by AreaItemID rather
                // than by reference.
                List<CAreaItem> UnboundItemsSource = new List<CAreaItem>();
                foreach (CAreaItem AreaItem in Sender.ItemsSource)
                {
                    UnboundItemsSource.Add(AreaItem);
                }
                // Example: SelectedItem has AreaItemID 7 and the items have IDs 3, 7 and 9, so the
                // match is at index 1 and SelectedIndex becomes 1.
                Sender.SelectedIndex = Sender.ItemsSource.IndexOf(UnboundItemsSource.Find(o => o.AreaItemID == ((CAreaItem)Sender.SelectedItem).AreaItemID));
            }
        }

        public void ShowLoadingIndicator()
        {
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsVisible = false; // Set again for animation transition (doesn't work with Platform.BeginInvokeOnMainThread(() => { }))
        }

        void CheckBox_CheckedChanged(System.Object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            // Visibility follows the model's IsRootCauseAnalysisRequired, not e.Value, so it
            // relies on the bound property already holding the new checkbox state.
            if (SelectedDeficiency.IsRootCauseAnalysisRequired)
            {
                RootCauseTxtLabel.IsVisible = true;
                RootCauseTxtStackLayout.IsVisible = true;
            }
            else
            {
                RootCauseTxtLabel.IsVisible = false;
                RootCauseTxtStackLayout.IsVisible = false;
            }
        }
    }
}
