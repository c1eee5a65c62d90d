/*
 * Purchase order model for data binding, with API access for reading and saving orders. The static
 * GetPurchaseOrderList reads the order list from the purchase-orders controller and can drop
 * deleted orders. It also loads a thumbnail for every order that has an image GUID. The instance
 * method UploadPurchaseOrder sends a delete for orders flagged IsDeleted. Otherwise it posts a
 * save whose picture field comes from a local file, a placeholder, or a blob URL. Every request
 * URL starts from the static controller URL, which is built from Settings.API_URL.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using PrileLix.Utility;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using System.Collections.Generic;
using System;
using System.Linq;

namespace PrileLix.PurchaseOrders
{
    public class CPurchaseOrder : INotifyPropertyChanged
    {
        public int CommitmentID { get; set; }
        public string CommitmentNumber { get; set; } = "";
        public string Job { get; set; } = "";
        public string JobName { get; set; } = "";
        public string VendorName { get; set; } = "";
        public System.DateTime CommitmentDate { get; set; } = DateTime.Today;
        public decimal TotalOriginal { get; set; }
        public string Description { get; set; } = "";
        public string ImageGUID { get; set; } = "";
        public string ImageFilePath { get; set; } = "";
        public int MobileAppCanEditAmount { get; set; } = 1;
        public bool IsDeleted { get; set; }
        public string CollectionViewBackgroundColor { get; set; } = "White";
        public string SearchText
        {
            get
            {
                // The fields are joined with no separators, and the date is always formatted as
                // yyyy-MM-dd. For example, number "PO1", job name "Tower" and an empty vendor and
                // description give "PO1Tower2024-01-05" followed by the total.
                return CommitmentNumber + JobName + VendorName + Description + CommitmentDate.ToString("yyyy-MM-dd") + TotalOriginal.ToString();
            }
        }
        public CFileAttachment ImageAttachment
        {
            get
            {
                return imageAttachment;
            }
            set
            {
                imageAttachment = value;
                RaisePropertyChanged("ImageAttachment");
            }
        }
        /// <summary>
        /// The backing property starts as an empty attachment, so ImageAttachment is not null
        /// unless null is assigned.
        /// </summary>
        private CFileAttachment imageAttachment { get; set; } = new CFileAttachment();

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName = "")
        {
            // The check is needed because the event is null while nothing is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void TriggerAllPropertiesChanged()
        {
            // A null property name tells INotifyPropertyChanged listeners that every property has
            // changed.
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// This is a static field, computed once when the type initializes; Settings.API_URL always
        /// ends in "/", so the action name can be appended directly.
        /// </summary>
        public static string PurchaseOrdersControllerURL = Settings.API_URL + "PurchaseOrders/";

        public static async Task<List<CPurchaseOrder>> GetPurchaseOrderList(CPurchaseOrderSearchCriteria SearchCriteria)
        {
            List<CPurchaseOrder> PurchaseOrderList = new List<CPurchaseOrder>();

            try
            {
                // When GetPhotosFromApi is false, no request is made and the list stays empty, so
                // the method returns an empty list.
                if (SearchCriteria.GetPhotosFromApi == true)
                {
                    CRequestParameters Params = new CRequestParameters();
                    Params.RequestURL = PurchaseOrdersControllerURL + "GetPurchaseOrders";
                    HttpResponseMessage HttpResponse = await new CRequests().GetDataFromApi(Params);

                    // A failed status returns the empty list without reporting anything.
                    if (HttpResponse.IsSuccessStatusCode == false)
                    {
                        return PurchaseOrderList;
                    }

                    string Json = await HttpResponse.Content.ReadAsStringAsync();
                    // The body is a JSON string whose content is itself JSON, so it is
                    // deserialized twice: first to a string, then to the list.
                    PurchaseOrderList = JsonConvert.DeserializeObject<List<CPurchaseOrder>>(JsonConvert.DeserializeObject<string>(Json));
                }

                if (SearchCriteria.FilterDeleted == true)
                {
                    PurchaseOrderList = PurchaseOrderList.Where(o => o.IsDeleted == false).ToList();
                }

                foreach (var PurchaseOrder in PurchaseOrderList)
                {
                    if (PurchaseOrder.ImageGUID.Length > 0)
                    {
                        // Assigning the attachment goes through the setter, so each order raises
                        // PropertyChanged for ImageAttachment.
                        PurchaseOrder.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(Settings.BLOB_URL, PurchaseOrder.ImageGUID, 100, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is reported to Raygun and swallowed, and the caller gets the list
                // as it stood at that point.
                RaygunClient.Current.Send(ex);
            }

            return PurchaseOrderList;
        }

        public async Task<HttpResponseMessage> UploadPurchaseOrder()
        {
            CRequestParameters Params = new CRequestParameters();

            // A deleted order sends only its ID and number as URI parameters, and nothing is
            // saved.
            if (IsDeleted == true)
            {
                Params.RequestURL = PurchaseOrdersControllerURL + "DeletePurchaseOrder";
                Params.UriParameterNames = new List<string>() { "CommitmentID", "CommitmentNumber" };
                Params.UriParameterValues = new List<string>() { CommitmentID.ToString(), CommitmentNumber };
                return await new CRequests().DeleteFromApi(Params);
            }

            string PictureURL = "";

            // The picture field is chosen in this order: a local file path gives base64 JPEG data;
            // no GUID or no loaded image gives "img/"; otherwise the blob URL is used. For
            // example, GUID "abc" gives BLOB_URL + "abc_500.jpg".
            if (ImageFilePath.Length > 0)
            {
                PictureURL = CImageHelper.GetBase64JPEGStringFromFilePath(ImageFilePath);
            }
            else if (ImageGUID.Length == 0 || ImageAttachment.HasImage == false)
            {
                PictureURL = "img/";
            }
            else
            {
                PictureURL = Settings.BLOB_URL + ImageGUID + "_500.jpg";
            }

            Params.RequestURL = PurchaseOrdersControllerURL + "SavePurchaseOrder";
            // JobName, ImageGUID and MobileAppCanEditAmount are not sent; the date is adjusted for
            // local time and then sent as epoch time.
            Params.RequestBody = new { CommitmentID = CommitmentID,
                                       CommitmentNumber = CommitmentNumber,
                                       Job = Job,
                                       VendorName = VendorName,
                                       Description = Description,
                                       CommitmentDate = CDateHelper.ReturnDateAsEpochTime(CDateHelper.CompensateDateForLocalTimeAdjustment(CommitmentDate)),
                                       TotalOriginal = TotalOriginal,
                                       PictureURL = PictureURL };
            return await new CRequests().PostToApi(Params);
        }
    }

    /// <summary>
    /// Both flags default to false, and with GetPhotosFromApi false the list query fetches nothing.
    /// </summary>
    public class CPurchaseOrderSearchCriteria
    {
        public bool GetPhotosFromApi = false;
        public bool FilterDeleted = false;
    }
}
