/*
 * A Xamarin.Forms page whose buttons each open a collective agreement PDF by its document ID,
 * covering the page with a loading overlay while the work runs. The page is its own binding
 * context and exposes two login flags derived from the cached token check, set in the constructor
 * and again in OnAppearing. OpenPdf asks the API for the document's current URL, strips any query
 * string and compares it with the stored metadata URI. On a match it tries the local copy first.
 * On a mismatch, or if the local open fails, it checks connectivity and authentication, then
 * downloads and opens the file. IsPageBusy blocks re-entry until the finally block clears it.
 */
using PrileLix.DependencyServices;
using PrileLix.Utility;
using PrileLix.Utility.Authentication;
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Documents
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CollectiveAgreementPage : ContentPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Re-entry guard for OpenPdf, set before the first await and cleared only in its finally
        /// block. It is a plain field, so changing it raises no property notification.
        /// </summary>
        public bool IsPageBusy = false;
        private bool _IsVelromexLogin;
        /// <summary>
        /// Set in the constructor and OnAppearing as the negation of IsJVLogin, from the same
        /// cached token check.
        /// </summary>
        public bool IsVelromexLogin
        {
            get
            {
                return _IsVelromexLogin;
            }
            set
            {
                _IsVelromexLogin = value;
                RaisePropertyChanged("IsVelromexLogin");
            }
        }
        private bool _IsJVLogin;
        public bool IsJVLogin
        {
            get
            {
                return _IsJVLogin;
            }
            set
            {
                _IsJVLogin = value;
                RaisePropertyChanged("IsJVLogin");
            }
        }

        /// <summary>
        /// The class lists INotifyPropertyChanged again, so the interface's event maps to this new
        /// declaration rather than the inherited one. Bindings that subscribe through the interface
        /// therefore receive the notifications raised below.
        /// </summary>
        new public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, the default, signals by INotifyPropertyChanged convention that all
        /// properties changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public CollectiveAgreementPage()
        {
            InitializeComponent();
            // The binding context is set before the flags are assigned, so their change
            // notifications reach the bindings.
            BindingContext = this;
            IsJVLogin = CAuthentication.IsCachedTokenJV();
            IsVelromexLogin = !(CAuthentication.IsCachedTokenJV());
        }
        private void OntarioCLACButton_Clicked(object sender, EventArgs e)
        {
            OpenPdf(2842);
        }
        private void BritishColumbiaCLACButton_Clicked(object sender, EventArgs e)
        {
            OpenPdf(2841);
        }
        private void AlbertaCLACButton_Clicked(object sender, EventArgs e)
        {
            OpenPdf(979);
        }
        public void ShowLoadingIndicator()
        {
            LoadingIndicatorOverlayGrid.IsVisible = true;
            LoadingIndicator.IsVisible = true;
            LoadingIndicator.IsRunning = true;
        }

        public void HideLoadingIndicator()
        {
            LoadingIndicator.IsVisible = false;
            LoadingIndicator.IsRunning = false;
            LoadingIndicatorOverlayGrid.IsVisible = false;
        }
        private async void OpenPdf(int DocumentID)
        {
            //Return if the method was "Called" again after a double tab (async void methods have a problem with double-firing from double-taps)
            if (IsPageBusy)
            {
                return;
            }

            //The page should not allow for the "OpenPDF" method to be called again until the Ui thread frees up
            IsPageBusy = true;//!IMPORTANT!

            ShowLoadingIndicator();

            try
            {
                // The URL may carry a query string, so only the part before the first "?" is
                // compared; for example "a/b.pdf?x=1" becomes "a/b.pdf".
                string DocumentUrlFromApi = await CDocument.GetDocumentURLFromApi(DocumentID);
                if (DocumentUrlFromApi.Contains("?"))
                {
                    DocumentUrlFromApi = DocumentUrlFromApi.Substring(0, DocumentUrlFromApi.IndexOf("?"));
                }
                // The comparison ignores case. A match means the stored metadata points at the URL
                // the API currently reports, so the local copy is tried before any download.
                if (CDocument.GetMetadata(DocumentID).DocumentUri.ToLower() == (DocumentUrlFromApi.ToLower()))
                {
                    // A false result from the local open falls through to the same online download
                    // path used when the URIs differ.
                    if (!await CDocument.OpenPdf(DocumentID))
                    {
                        if (!CDevice.IsDeviceConnectedToInternet())
                        {
                            HideLoadingIndicator();
                            await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoPDFNoNetworkConnectionMessage, CPopup.GenericCancel);
                            return;
                        }
                        // A null authentication result stops the flow before any download is
                        // attempted.
                        if ((await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters())) == null)
                        {
                            HideLoadingIndicator();
                            await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                            return;
                        }
                        if (await CDocument.SavePdfFromURL(DocumentID))
                        {
                            // The overlay is hidden before the downloaded file is opened.
                            HideLoadingIndicator();
                            await CDocument.OpenPdf(DocumentID);
                            return;
                        }
                        HideLoadingIndicator();
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedPDFDownloadMessage, CPopup.GenericCancel);
                        return;
                    }
                }
                else
                {
                    // The stored URI differs from the API's, so the local copy is skipped and a
                    // fresh download is required.
                    if (!CDevice.IsDeviceConnectedToInternet())
                    {
                        HideLoadingIndicator();
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.NoPDFNoNetworkConnectionMessage, CPopup.GenericCancel);
                        return;
                    }
                    if ((await CAuthentication.GetAuthenticationResultOfLoggedInUser(DependencyService.Get<IAuthenticator>().GetPlatformParameters())) == null)
                    {
                        HideLoadingIndicator();
                        await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedAuthenticationMessage, CPopup.GenericCancel);
                        return;
                    }
                    if (await CDocument.SavePdfFromURL(DocumentID))
                    {
                        HideLoadingIndicator();
                        await CDocument.OpenPdf(DocumentID);
                        return;
                    }
                    HideLoadingIndicator();
                    await DisplayAlert(CPopup.GenericErrorTitle, CPopup.FailedPDFDownloadMessage, CPopup.GenericCancel);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Finally runs after each return and after the empty catch, so the guard is
                // cleared and the overlay hidden on every exit.
                IsPageBusy = false;
                HideLoadingIndicator();//The page can allow for the "OpenPDF" method to be called again when the Ui thread frees up and the loading indicator stops
            }
        }
        protected override bool OnBackButtonPressed()
        {
            // The page pops itself and returns true so the default back handling does not also
            // run.
            Navigation.PopAsync();
            return true;
        }
        protected override void OnAppearing()
        {
            // While the flag is false, one OnAppearing is skipped and the flag is set back to
            // true, so the next appearance performs the refresh.
            if (!CDevice.IsOnAppearingAllowedToExecute)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }
            // Re-reads the cached token so the bindings match the current token state.
            IsJVLogin = CAuthentication.IsCachedTokenJV();
            IsVelromexLogin = !(CAuthentication.IsCachedTokenJV());
        }
    }
}
