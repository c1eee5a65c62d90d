/*
 * Stores deficiency photo metadata in the local SQLite table tDeficiencyImages and moves it to and
 * from the Punchlist API. A row whose DeficiencyImageID is 0 counts as pending upload.
 * GetNumberOfImagesToUpload counts those rows, and GetDeficiencyImagesToUpload loads them and
 * attaches a preview built from the saved photo file. UploadDeficiencyImage posts one of them as
 * base64 JPEG and, on success, deletes both its row and its file. Local files live at
 * GetSavedPunchlistDeficiencyPhotosPath(DeficiencyID) + "/" + ImageGUID + ".jpg", and Delete and
 * DeleteDeficiencyImages rely on that same layout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using PrileLix.Utility;
using PrileLix.Model;

namespace PrileLix.Punchlist
{
    [Table("tDeficiencyImages")]
    public class CDeficiencyImage : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Static and marked Ignore, so the list is shared by every instance and never stored as a
        /// column.
        /// </summary>
        [IgnoreAttribute]
        public static List<int> PhotoWidths { get; set; } = new List<int> { 100, 650 };

        /// <summary>
        /// Local key stored in column _id, separate from DeficiencyImageID; the queries below treat
        /// a DeficiencyImageID of 0 as not yet uploaded.
        /// </summary>
        [PrimaryKeyAttribute, AutoIncrementAttribute, ColumnAttribute("_id")]
        public int SQLiteID { get; set; }
        public int DeficiencyImageID { get; set; }
        public string ImageGUID { get; set; } = "";
        public string DeficiencyGUID { get; set; } = "";
        /// <summary>
        /// Used as the folder key in the saved photos path, and matched against a deficiency's
        /// SQLite id by DeleteDeficiencyImages.
        /// </summary>
        public int DeficiencyID { get; set; }
        public int SizeBytes { get; set; }
        public double AspectRatio { get; set; } = 1;
        public double Width { get; set; }
        public double Height { get; set; }
        public DateTime DateUploaded { get; set; } = new DateTime(1900, 1, 1);
        public string UploadedBy { get; set; } = "";
        public string UploadedByFullname { get; set; } = "";

        /// <summary>
        /// Ignored by SQLite, so the attachment is never persisted and has to be rebuilt by the
        /// loaders below.
        /// </summary>
        [IgnoreAttribute]
        CFileAttachment imageAttachment { get; set; } = new CFileAttachment();
        [IgnoreAttribute]
        public CFileAttachment ImageAttachment
        {
            get { return imageAttachment; }
            set { imageAttachment = value; RaisePropertyChanged(nameof(ImageAttachment)); }
        }

        protected void RaisePropertyChanged(string propertyName = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the clone and the original share the same
        /// ImageAttachment object.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Read once during type initialization, so later changes to Settings.API_URL are not
        /// picked up.
        /// </summary>
        static string PunchlistControllerURL = Settings.API_URL + "Punchlist/";
        public static int GetNumberOfImagesToUpload()
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            // Creating the table first lets the count run against a fresh database that does not
            // have the table yet.
            DatabaseConnection.CreateTable<CDeficiencyImage>();
            return DatabaseConnection.Table<CDeficiencyImage>().Count(o => o.DeficiencyImageID == 0);
        }

        //Used for uploading photos to api from local storage
        public static List<CDeficiencyImage> GetDeficiencyImagesToUpload()
        {
            List<CDeficiencyImage> DeficiencyImageList = new List<CDeficiencyImage>();
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CDeficiencyImage>();
            DeficiencyImageList = DatabaseConnection.Table<CDeficiencyImage>().Where(o => o.DeficiencyImageID == 0).ToList();

            foreach (CDeficiencyImage Image in DeficiencyImageList)
            {
                // Builds the same path that Delete uses, so the preview points at the file that
                // will be uploaded.
                Image.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(GetSavedPunchlistDeficiencyPhotosPath(Image.DeficiencyID) + "/" + Image.ImageGUID + ".jpg");
            }

            return DeficiencyImageList;
        }

        public static async Task<HttpResponseMessage> UploadDeficiencyImage(CDeficiencyImage ImageToUpload)
        {
            // Returned unchanged if an exception occurs before the post completes, so callers see
            // NotFound.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = PunchlistControllerURL + "SaveDeficiencyImage";

            try
            {
                //Send request to API
                CRequestParameters Params = new CRequestParameters();
                Params.RequestURL = RequestURL;
                // Reads the file through ImageAttachment.ImageFilePath, so the attachment must
                // already be filled in, as GetDeficiencyImagesToUpload does.
                Params.RequestBody = CImageHelper.GetBase64JPEGStringFromFilePath(ImageToUpload.ImageAttachment.ImageFilePath);
                Params.UriParameterNames = new List<string> { "DeficiencyGUID" };
                Params.UriParameterValues = new List<string> { ImageToUpload.DeficiencyGUID };

                ResponseMessage = await new CRequests().PostToApi(Params);

                // On a failed status the row keeps DeficiencyImageID 0 and is picked up again by
                // the next upload pass.
                if (ResponseMessage.IsSuccessStatusCode)
                {
                    //Remove from local storage and from saved photos directory
                    SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
                    DatabaseConnection.CreateTable<CDeficiencyImage>();
                    DatabaseConnection.Table<CDeficiencyImage>().Delete(o => o.SQLiteID == ImageToUpload.SQLiteID);
                    DependencyService.Get<DependencyServices.IFileUtility>().DeleteFile(ImageToUpload.ImageAttachment.ImageFilePath);
                }
            }
            catch(Exception Ex)
            {
                // The exception is sent to the crash reporter, and the method returns whatever
                // response it last held.
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(Ex);
            }

            return ResponseMessage;
        }

        public static bool DeleteDeficiencyImages(int DeficiencySQLiteID)
        {
            bool Result = false;
            try
            {
                SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
                DatabaseConnection.CreateTable<CDeficiencyImage>();
                List<CDeficiencyImage> DeficiencyImageList = DatabaseConnection.Table<CDeficiencyImage>().Where(o => o.DeficiencyID == DeficiencySQLiteID).ToList();
                string PhotoDirectory = GetSavedPunchlistDeficiencyPhotosPath(DeficiencySQLiteID);

                foreach (CDeficiencyImage Image in DeficiencyImageList)
                {
                    // Each image has its own try, so one failed delete does not stop the rest, and
                    // Result still becomes true.
                    try
                    {
                        DatabaseConnection.Table<CDeficiencyImage>().Delete(o => o.SQLiteID == Image.SQLiteID);
                        DependencyService.Get<DependencyServices.IFileUtility>().DeleteFile(PhotoDirectory + "/" + Image.ImageGUID + ".jpg");                        
                    }
                    catch(Exception Ex)
                    {

                    }
                }

                Result = true;
            }
            catch(Exception Ex)
            {
                Result = false;
            }

            return Result;
        }
        /// <summary>
        /// Removes this image's row by SQLiteID and its file from the saved photos folder; returns
        /// false if either step throws.
        /// </summary>
        public bool Delete()
        {
            bool Result = false;
            try
            {
                string PhotoDirectory = GetSavedPunchlistDeficiencyPhotosPath(this.DeficiencyID);

                CSQLite.GetSQLiteConnectionObject().Table<CDeficiencyImage>().Delete(o => o.SQLiteID == SQLiteID);
                DependencyService.Get<DependencyServices.IFileUtility>().DeleteFile(PhotoDirectory + "/" + this.ImageGUID + ".jpg");
                Result = true;
            }
            catch (Exception Ex)
            {
                Result = false;
            }

            return Result;
        }


        public static async Task<List<CDeficiencyImage>> GetDeficiencyImageListFromApi(string JobNumber)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = PunchlistControllerURL + "GetProjectImages";
            List<CDeficiencyImage> DeficiencyImageList = new List<CDeficiencyImage>();

            // Skips the network call for the default job or an empty job number and returns an
            // empty list.
            if(JobNumber == CJob.GetDefaultJob().JobNumber || JobNumber.Length < 1)
            {
                return DeficiencyImageList;
            }

            try
            {
                CRequestParameters Params = new CRequestParameters();
                Params.RequestURL = RequestURL;
                Params.UriParameterNames = new List<string> { "ProjectNumber" };
                Params.UriParameterValues = new List<string> { JobNumber };
                
                Params.UseTimeout = true;
                Params.Timeout = TimeSpan.FromSeconds(3);

                ResponseMessage = await new CRequests().GetDataFromApi(Params);

                if (!ResponseMessage.IsSuccessStatusCode)
                    return DeficiencyImageList;

                // The body is a JSON string whose content is itself JSON, so it is decoded twice:
                // "\"[...]\"" first becomes "[...]", which then becomes the list.
                string JsonData = JsonConvert.DeserializeObject<string>(await ResponseMessage.Content.ReadAsStringAsync());
                DeficiencyImageList = JsonConvert.DeserializeObject<List<CDeficiencyImage>>(JsonData);
            }
            catch(Exception Ex)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(Ex);
            }

            return DeficiencyImageList;
        }

        public static async Task<List<CDeficiencyImage>> GetDeficiencyImagesFromApi(CDeficiency ParentDeficiency)
        {
            List<CDeficiencyImage> DeficiencyImageList = new List<CDeficiencyImage>();
            // With no DeficiencyGUID there is nothing to look up, so no request is sent.
            if (ParentDeficiency.DeficiencyGUID.Length == 0)
                return DeficiencyImageList;

            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = PunchlistControllerURL + "GetDeficiencyImages";

            try
            {
                CRequestParameters Params = new CRequestParameters();
                Params.RequestURL = RequestURL;
                Params.UriParameterNames = new List<string> { "DeficiencyGUID" };
                Params.UriParameterValues = new List<string> { ParentDeficiency.DeficiencyGUID };

                Params.UseTimeout = true;
                Params.Timeout = TimeSpan.FromSeconds(5);

                ResponseMessage = await new CRequests().GetDataFromApi(Params);
                if (!ResponseMessage.IsSuccessStatusCode)
                    return DeficiencyImageList;

                string JsonData = JsonConvert.DeserializeObject<string>(await ResponseMessage.Content.ReadAsStringAsync());
                DeficiencyImageList = JsonConvert.DeserializeObject<List<CDeficiencyImage>>(JsonData);

                // The photos directory is generated before any attachments are built for the
                // downloaded images.
                ParentDeficiency.GeneratePunchlistPhotosDirectory();
                foreach (CDeficiencyImage DeficiencyImage in DeficiencyImageList)
                {
                    // Each attachment is fetched by ImageGUID from the punchlist photo URL at
                    // width 650, which is the larger of the PhotoWidths values.
                    DeficiencyImage.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(Settings.PUNCHLIST_PHOTO_URL, DeficiencyImage.ImageGUID, 650, 0);
                }
            }
            catch (Exception Ex)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(Ex);
            }

            return DeficiencyImageList;
        }

        /// <summary>
        /// For deficiency 12 this returns the external root followed by
        /// "/PunchlistPhotos/12/SavedPhotos".
        /// </summary>
        public static string GetSavedPunchlistDeficiencyPhotosPath(int DeficiencySQLiteID)
        {
            return DependencyService.Get<DependencyServices.IFileUtility>().GetExternalRootPath() + "/" + 
                "PunchlistPhotos" + "/" + DeficiencySQLiteID.ToString() + "/" + "SavedPhotos";
        }
    }
}
