/*
 * Represents one variable-item receipt and loads the receipt list for a job from the web API.
 * After deserializing the list, the loader sets each receipt's label from
 * CCommitmentItem.GetItemTypeText. It then resets the local photo folders, which clears the
 * temporary photos each time the list is loaded. Instances raise PropertyChanged for binding, and
 * they gather image attachments into an observable collection. Static helpers create the temp and
 * saved photo folder paths under the device's external root and return them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrileLix.Utility;
using Raygun4Xamarin.Forms;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net;
using Xamarin.Forms;
using PrileLix.DependencyServices;

namespace PrileLix.VariablePurchaseOrders
{
    public class CVariableItemReceipt : INotifyPropertyChanged
    {
        /// <summary>
        /// Built once from Settings.API_URL when the type is first used. Later changes to
        /// Settings.API_URL do not reach this value unless it is reassigned.
        /// </summary>
        public static string VariableItemReceiptsControllerURL = Settings.API_URL + "VariablePurchaseOrders/";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Explicit values 0 and 5 are fixed. Because DRAFT is 0, a new receipt's Status is DRAFT
        /// until it is set otherwise.
        /// </summary>
        public enum eVariableItemReceiptStatus { DRAFT = 0, COMPLETE = 5 }

        public int ReceiptID { get; set; }
        public int CommitmentID { get; set; }
        public string CommitmentNumber { get; set; } = "";
        public CCommitmentItem.eItemType ItemType { get; set; } = CCommitmentItem.eItemType.VARIABLE_CONCRETE;
        public string Job { get; set; } = "";
        public DateTime Date { get; set; } = new DateTime(1900, 1, 1);
        public string ReceiptNumber { get; set; } = "";
        public string Location { get; set; } = "";
        public string Comments { get; set; } = "";
        public string UpdatedByUsername { get; set; } = "";
        public string UpdatedByFullname { get; set; } = "";
        public DateTime UpdatedDate { get; set; } = new DateTime(1900, 1, 1);
        public string VendorNumber { get; set; } = "";
        public string VendorName { get; set; } = "";
        public bool Deleted { get; set; }
        public DateTime DateOnRent { get; set; } = new DateTime(1900, 1, 1);
        public DateTime DateOffRent { get; set; } = new DateTime(1900, 1, 1);
        public bool IsNone { get; set; }
        public eVariableItemReceiptStatus Status { get; set; }
        public int InvoiceID { get; set; }
        public decimal DeliveryCharge { get; set; }
        public decimal PickUpCharge { get; set; }
        public decimal AnticipatedDuration { get; set; }

        public List<CVariableItemReceiptDetail> Details { get; set; } = new List<CVariableItemReceiptDetail>();

        /// <summary>
        /// GetAttachmentsFromApi fills FileAttachmentList, not this list. Its local variable of the
        /// same name shadows this field.
        /// </summary>
        public List<CFileAttachment> FileAttachments = new List<CFileAttachment>();

        public ObservableCollection<CFileAttachment> FileAttachmentList { get; set; } = new ObservableCollection<CFileAttachment>();

        /// <summary>
        /// A null property name tells binding listeners that every property changed. When no
        /// handler is attached, the event is null and invoking it throws. The empty catch absorbs
        /// that, so a call without subscribers does nothing.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                PropertyChanged((this), new PropertyChangedEventArgs(null));
            }
            catch (Exception)
            {

            }
        }

        public string CollectionViewBackgroundColor { get; set; } = "White";
        /// <summary>
        /// Filled by GetVariableItemReceiptList from ItemType; it stays empty on receipts built any
        /// other way.
        /// </summary>
        public string ItemTypeText { get; set; } = "";

        /// <summary>
        /// The job number is sent as the "Job" URI parameter. A non-success status returns an empty
        /// list.
        /// </summary>
        public static async Task<List<CVariableItemReceipt>> GetVariableItemReceiptList(string JobNumber)
        {
            HttpResponseMessage Response = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = VariableItemReceiptsControllerURL + "GetVariableItemReceipts";
            List<CVariableItemReceipt> VariableItemReceiptsList = new List<CVariableItemReceipt>();

            try
            {
                CRequestParameters RequestParameters = new CRequestParameters
                {
                    RequestURL = RequestURL,
                    UriParameterNames = new List<string>() { "Job" },
                    UriParameterValues = new List<string>() { JobNumber }
                };

                // Get data an api
                CRequests oRequests = new CRequests();
                Response = await oRequests.GetDataFromApi(RequestParameters);

                if (!Response.IsSuccessStatusCode)
                {
                    return VariableItemReceiptsList;
                }

                // The body is decoded twice: first as a JSON string, then that string's text as
                // the receipt array.
                string Content = JsonConvert.DeserializeObject<string>(await Response.Content.ReadAsStringAsync());
                VariableItemReceiptsList = JsonConvert.DeserializeObject<List<CVariableItemReceipt>>(Content);

                // The second OrderBy becomes the main sort key, and because LINQ ordering is
                // stable, ties keep the newest-first date order. For example, A (C-2, day 1), B
                // (C-1, day 3) and C (C-1, day 2) come out as B, C, A.
                VariableItemReceiptsList = VariableItemReceiptsList.OrderByDescending(o => o.Date).OrderBy(o => o.CommitmentNumber).ToList();

                foreach (CVariableItemReceipt add in VariableItemReceiptsList)
                {
                    add.ItemTypeText = CCommitmentItem.GetItemTypeText(add.ItemType);
                }

                // Deletes and recreates TempPhotos on every list load, so temp photos left from
                // earlier work are discarded here.
                GenerateVariableItemReceiptsPhotosDirectory(DeleteTempPhotos: true);
            }
            catch (Exception ex)
            {
                // Errors are reported to Raygun, not rethrown. The caller receives whatever the
                // list held when the exception occurred, which is often still the empty list.
                RaygunClient.Current.Send(ex);
            }

            return VariableItemReceiptsList;
        }

        public async Task<bool> UploadVariableItemReceipt()
        {
            return false;
        }

        public async Task<bool> GetAttachmentsFromApi()
        {
            HttpResponseMessage Response = new HttpResponseMessage(HttpStatusCode.NotFound);

            bool Success = false;

            try
            {
                // Asks only for image attachments of REFERENCE type linked to this receipt's
                // ReceiptID and Job, and requests the image cache download.
                List<CFileAttachment> FileAttachments = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria
                {
                    RecordType = CFileAttachment.eRecordType.COMMITMENT_VARIABLE_ITEM_RECEIPT,
                    RecordID = ReceiptID,
                    Job = Job,
                    DocumentType = CFileAttachment.eDocumentType.REFERENCE,
                    DownloadImageCache = true,
                    IncludeImagesOnly = true
                });

                foreach (CFileAttachment FileAttachment in FileAttachments)
                {
                    // Matching on FileID skips attachments already in the collection, so repeated
                    // calls do not add duplicates.
                    if (FileAttachmentList.Where(o => o.FileID == FileAttachment.FileID).Count() == 0)
                    {
                        FileAttachmentList.Add(FileAttachment);
                    }
                }
            }
            catch (Exception ex)
            {
                Success = false;
                RaygunClient.Current.Send(ex);
            }

            return Success;
        }

        /// <summary>
        /// Creates VariablePurchaseOrders under the external root, then TempPhotos and SavedPhotos
        /// inside it. The delete runs before the create, so a requested cleanup leaves TempPhotos
        /// present and empty. Any exception is swallowed and reported only as a false return.
        /// </summary>
        public static bool GenerateVariableItemReceiptsPhotosDirectory(bool DeleteTempPhotos)
        {
            bool FolderSuccess = false;

            try
            {
                string RootDirectoryPath = DependencyService.Get<IFileUtility>().GetExternalRootPath();
                DependencyService.Get<IFileUtility>().CreateDirectory(RootDirectoryPath, "VariablePurchaseOrders");
                RootDirectoryPath = RootDirectoryPath + "/VariablePurchaseOrders";

                // Delete temp photos
                if (DeleteTempPhotos)
                {
                    DependencyService.Get<IFileUtility>().DeleteDirectory(RootDirectoryPath + "/TempPhotos");
                }

                // Create temp photos directory
                DependencyService.Get<IFileUtility>().CreateDirectory(RootDirectoryPath, "TempPhotos");

                // Create saved photos directory
                DependencyService.Get<IFileUtility>().CreateDirectory(RootDirectoryPath, "SavedPhotos");

                FolderSuccess = true;
            }
            catch (Exception)
            {
                FolderSuccess = false;
            }

            return FolderSuccess;
        }

        /// <summary>
        /// Only builds the path string and creates nothing. Call
        /// GenerateVariableItemReceiptsPhotosDirectory first if the folder must exist, and keep the
        /// folder names here matching the ones used there.
        /// </summary>
        public static string GetSavedPhotosDirectory()
        {
            string RootDirectoryPath = DependencyService.Get<IFileUtility>().GetExternalRootPath();
            RootDirectoryPath = RootDirectoryPath + "/VariablePurchaseOrders/SavedPhotos";
            return RootDirectoryPath;
        }

        /// <summary>
        /// Builds the same TempPhotos path that GenerateVariableItemReceiptsPhotosDirectory deletes
        /// and recreates, without touching the file system.
        /// </summary>
        public static string GetTempPhotosDirectory()
        {
            string RootDirectoryPath = DependencyService.Get<IFileUtility>().GetExternalRootPath();
            RootDirectoryPath = RootDirectoryPath + "/VariablePurchaseOrders/TempPhotos";
            return RootDirectoryPath;
        }
    }
}
