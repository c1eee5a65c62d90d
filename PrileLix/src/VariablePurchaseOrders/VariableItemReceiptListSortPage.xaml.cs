/*
 * Lets the user pick a sort field, a sort direction, a company filter and a set of commitment item
 * types, all held in one CSortingCriteria. The constructor fills the two pickers and preselects
 * the entries that match the criteria it is given. The tap handlers open generic selection modals
 * whose callbacks write the choices back into SortCriteria. Apply hands SortCriteria to the
 * onSelected callback and closes this modal, while Back closes it without reporting anything.
 * Busy.IsPageBusy is checked first in the tap and button handlers, so a second tap during an await
 * is ignored.
 */
using PrileLix.Contacts;
using PrileLix.Model;
using PrileLix.Utility;
using PrileLix.View;

using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.VariablePurchaseOrders
{
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class VariableItemReceiptListSortPage : ContentPage
  {
    public CBusy Busy { get; set; } = new CBusy();

    public CSortingCriteria SortCriteria { get; set; } = new CSortingCriteria();

    //Callable action when the modal closes
    readonly Action onCancel;

    //Callable action when the modal finishes and page has selected items
    readonly Action<object> onSelected;

    /// <summary>
    /// Runs the single-argument constructor first, then keeps the callback that Apply uses to
    /// return the criteria.
    /// </summary>
    public VariableItemReceiptListSortPage(CSortingCriteria SortCriteria, Action onCancel, Action<object> onSelected)
        : this(SortCriteria)
    {
      this.onCancel = onCancel;
      this.onSelected = onSelected;
    }

    public VariableItemReceiptListSortPage(CSortingCriteria SortCriteria)
    {
      InitializeComponent();

      //Set the sorting variable for the Sort By Picker
      this.SortCriteria = SortCriteria;

      List<CGenericSelectionObject> LGenericSortOptions = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject { ObjectID = 6, Name = "Doc Number" },
                new CGenericSelectionObject { ObjectID = 10, Name = "Date" }
            };

      SortByPicker.ItemsSource = LGenericSortOptions;

      // The entry is found by its display text. If the text is not among the items, IndexOf gives
      // -1 and the picker is left with nothing selected.
      SortByPicker.SelectedIndex = SortByPicker.Items.IndexOf(CSortingCriteria.GetSortingTypeText(this.SortCriteria.SortingType));

      List<CGenericSelectionObject> LGenericOrder = new List<CGenericSelectionObject>
            {
                new CGenericSelectionObject { ObjectID = 1, Name = "Ascending" },
                new CGenericSelectionObject { ObjectID = 0, Name = "Descending" }
            };

      SortOrderPicker.ItemsSource = LGenericOrder;

      // Ascending carries ObjectID 1 and Descending carries 0, matching the true and false values
      // of IsAscending.
      SortOrderPicker.SelectedIndex = SortOrderPicker.Items.IndexOf(this.SortCriteria.IsAscending ? "Ascending" : "Descending");

      // Binding to the page itself lets the XAML reach Busy and SortCriteria directly.
      this.BindingContext = this;
    }

    public async void CompanyLabel_Tapped(object sender, EventArgs e)
    {
      if (Busy.IsPageBusy)
        return;
      Busy.IsPageBusy = true;
      ShowLoadingIndicator();
      Busy.IsUserInModal = true;

      //Setting up the selection list
      List<CGenericSelectionObject> CompanyGenericOptions = new List<CGenericSelectionObject>();

      // ObjectID 0 marks the clear entry, and the selection callback below relies on that.
      CompanyGenericOptions.Add(new CGenericSelectionObject
      {
        Name = "-- Clear Selection --",
        Description = "",
        ObjectID = 0
      });

      // Refreshes the stored companies for the criteria's job before they are read back from
      // storage.
      await CCompany.GetFromAPI(SortCriteria.Job);

      foreach (var company in CCompany.GetFromStorage(SortCriteria.Job))
      {
        CompanyGenericOptions.Add(new CGenericSelectionObject
        {
          Name = company.CompanyName,
          Description = "",
          ObjectID = company.CompanyID
        });
      }

      // The clear entry is sorted by name along with the companies.
      CompanyGenericOptions = CompanyGenericOptions.OrderBy(t => t.Name).ToList();

      //Open selection page
      await Navigation.PushModalAsync(new GenericSelectionPage(CompanyGenericOptions, true, "Select Company",
          //On Modal Closed
          onCancel: async () =>
          {
            await Navigation.PopModalAsync(animated: false);
          },

      //On Modal Finished (Selection Made)
      onSelected: async (item) =>
      {
        CGenericSelectionObject SelectedCompany = (CGenericSelectionObject)item;

        if (SelectedCompany != null)
        {
          CCompany tempCompany = new CCompany
          {
            CompanyID = SelectedCompany.ObjectID,
            CompanyName = SelectedCompany.Name
          };

          // A positive ID is a real company. The clear entry's ID of 0 instead resets Company to
          // an empty CCompany.
          if (tempCompany.CompanyID > 0)
          {
            SortCriteria.Company = tempCompany;
          }
          else
          {
            SortCriteria.Company = new CCompany();
          }
        }
      }));

      // PushModalAsync completes once the modal is shown, not when a choice is made, so the
      // indicator and busy flag are released while the selection page is still open.
      HideLoadingIndicator();
      Busy.IsPageBusy = false;
    }

    private async void TypeFilter_Tapped(object sender, EventArgs e)
    {
      if (Busy.IsPageBusy)
        return;
      Busy.IsPageBusy = true;

      //Setting up the selection list
      List<CGenericSelectionObject> LGenericSelections = new List<CGenericSelectionObject>();

      // Adds one entry for each value of eItemType, with the enum value stored as its ObjectID.
      foreach (CCommitmentItem.eItemType Status in Enum.GetValues(typeof(CCommitmentItem.eItemType)))
      {
        LGenericSelections.Add(new CGenericSelectionObject
        {
          Name = CCommitmentItem.GetItemTypeText(Status),
          ObjectID = (int)Status
        });
      }

      foreach (var Status in SortCriteria.CommitmentItemTypes)
      {
        // First throws if a stored type has no entry, so every item in CommitmentItemTypes must be
        // a defined eItemType value.
        LGenericSelections.First(t => t.ObjectID == (int)Status).IsSelected = true;
      }

      //Open selection page
      await Navigation.PushModalAsync(new GenericMultiSelectPage(LGenericSelections, true, "Select Types",
          //On Modal Closed
          onCancel: async () =>
          {
            await Navigation.PopModalAsync(animated: false);
          },

      //On Modal Finished (Selection Made)
      onSelected: async (item) =>
      {
        List<CGenericSelectionObject> SelectedStatuses = (List<CGenericSelectionObject>)item;

        // Changes the stored list only where it differs from the result. For example, stored [A,
        // B] with B cleared and C ticked becomes [A, C], and the Exists checks keep duplicates
        // out.
        foreach (var tCheck in SelectedStatuses)
        {
          if (SortCriteria.CommitmentItemTypes.Exists(t => (int)t == tCheck.ObjectID) && !tCheck.IsSelected)
          {
            SortCriteria.CommitmentItemTypes.RemoveAll(t => (int)t == tCheck.ObjectID);
          }

          if (!SortCriteria.CommitmentItemTypes.Exists(t => (int)t == tCheck.ObjectID) && tCheck.IsSelected)
          {
            SortCriteria.CommitmentItemTypes.Add((CCommitmentItem.eItemType)tCheck.ObjectID);
          }
        }

        // Tells bound views to refresh, since the list was changed in place.
        SortCriteria.TriggerAllPropertiesChanged();
      }));

      Busy.IsPageBusy = false;
    }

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

    private async void ApplyButton_Clicked(object sender, EventArgs e)
    {
      if (Busy.IsPageBusy)
        return;

      Busy.IsPageBusy = true;

      // The criteria are handed back before the modal is popped, so the caller gets them while
      // this page is still on the stack.
      onSelected(SortCriteria);

      await Navigation.PopModalAsync(animated: false);

      Busy.IsPageBusy = false;
    }

    private async void BackButton_Clicked(object sender, EventArgs e)
    {
      if (Busy.IsPageBusy)
        return;

      Busy.IsPageBusy = true;

      // Closes the page without passing the criteria to onSelected.
      await Navigation.PopModalAsync(animated: false);

      Busy.IsPageBusy = false;
    }
  }
}
