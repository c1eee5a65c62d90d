/*
 * Holds the shared text for the app's popups: titles, button labels and messages. The fields are
 * public static and not constant, so any code can change them at runtime, and every later popup
 * then uses the new text.
 */
using System.Net.Http;
using Raygun4Xamarin.Forms;
using Xamarin.Forms;

namespace PrileLix.Utility 
{
    public static class CPopup
    {
        /// <summary>
        /// Titles for error and success alerts, with GenericCancel as their single dismiss button
        /// label.
        /// </summary>
        public static string GenericErrorTitle = "Error";
        public static string GenericSuccessTitle = "Success";
		public static string GenericCancel = "OK";

		/// <summary>
		/// Title and yes/no button labels for confirmation dialogs.
		/// </summary>
		public static string GenericDialogTitle = "Confirm";
		public static string GenericDialogAccept = "Yes";
		public static string GenericDialogCancel = "No";

		/// <summary>
		/// Messages shown for specific failure conditions.
		/// </summary>
		public static string NoInternetMessage = "Failed to detect an internet connection - please ensure you have a stable internet connection and refresh the page.";
		public static string FailedAuthenticationMessage = "Failed to authenticate you. Please log in. If this issue persists, contact IT Helpdesk.";
		public static string FailedPDFDownloadMessage = "Failed to download the requested document. If this issue persists, contact IT Helpdesk.";
		public static string NoPDFNoNetworkConnectionMessage = "Cannot open file - the requested document is not locally stored and you are not connected to the internet.";
		public static string OpenMailAppErrorMessage = "Failed to open your phone's mail app.";

		public static string UnsyncedDataFailedLoginMessage = "You have unsynchronized data that must be synchronized before you can change your login credentials.                                                  Unsynced data includes punchlist items, project photos, and WIP or submitted forms.";

	}
}
