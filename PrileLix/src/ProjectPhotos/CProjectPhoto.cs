/*
 * Keeps project photos in a local SQLite table plus a SavedPhotos folder, merges them with photos
 * fetched from the web API, and sends queued changes back to the server. Saving inserts or updates
 * the row, marks it for sync and copies the picked image into SavedPhotos under a name made from
 * its SQLite id. Uploading reads that file back as base64 into S3GUID, posts the object to the
 * Jobs or DailyJobLogs controller, and on success removes the local row and file. Listing reads
 * local rows, can append API results, filters them by a CProjectPhotosSearchCriteria, and builds
 * preview attachments either from a freshly cleared TempPhotos folder or from remote image URLs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using Xamarin.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using PrileLix.Utility;
using System.Net;



namespace PrileLix.ProjectPhotos
{
    /// <summary>
    /// One class serves as the SQLite row for tProjectPhotos, the JSON body for the API and the
    /// bindable item for the UI. PropertyChanged is raised only by the ImageAttachment setter and
    /// by TriggerAllPropertiesChanged.
    /// </summary>
    [Table("tProjectPhotos")]
    public class CProjectPhoto : INotifyPropertyChanged
    {
        /// <summary>
        /// The numbers skip ahead: Marketing through Deliveries_and_Pickups are 0 to 6, then the
        /// values go to 8 and 91, and Daily_Job_Logs follows as 92. There is no member for 7.
        /// Changing any number changes which category existing stored values map to.
        /// </summary>
        public enum eCategory
        {
            Marketing,
            Construction_Photos,
            Estimating_Site_Visits,
            Existing_Conditions,
            Progress_Report_Photos,
            Inspection_Photos,
            Deliveries_and_Pickups,
            Operations_and_Maintenance = 8,
            Punchlist = 91,
            Daily_Job_Logs
        }

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Zero means the row has not been inserted yet. SaveProjectPhoto inserts when the value is
        /// below 1, GetAttachmentFileName builds the image file name from it, and
        /// GetProjectPhotoList treats a value above 0 as a locally stored photo.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }
        public string ProjectNumber { get; set; } = "";
        public string ProjectTitle { get; set; } = "";
        /// <summary>
        /// Server-side id; a delete request sends it for every category except Daily_Job_Logs.
        /// </summary>
        public int PhotoID { get; set; }
        public int ProjectID { get; set; }
        /// <summary>
        /// Has two uses. For an uploaded photo it is the remote key used to build the image URL.
        /// Before upload it temporarily holds the whole base64 JPEG, and an empty value means the
        /// photo has not been uploaded.
        /// </summary>
        public string S3GUID { get; set; } = "";
        public eCategory Category { get; set; } = eCategory.Construction_Photos;
        /// <summary>
        /// A photo that is never given a date carries this placeholder, and it also shows up in
        /// SearchText.
        /// </summary>
        public DateTime DateTaken { get; set; } = new DateTime(1900, 1, 1);
        public string UploadedBy { get; set; } = "";
        public string UploadedByUsername { get; set; } = "";
        public string Description { get; set; } = "";
        public int MobileAppCanEdit = 1;
        /// <summary>
        /// Soft-delete flag: 1 marks the photo for deletion, and FilterDeleted keeps only rows
        /// where it is 0.
        /// </summary>
        public int Deleted { get; set; }
        public int Position { get; set; }
        public double AspectRatio { get; set; }
        public int SizeBytes { get; set; }
        public int OriginalHeight { get; set; }
        public int OriginalWidth { get; set; }

        /// <summary>
        /// On save, this is the source file that is copied into SavedPhotos. When listing, it is
        /// replaced with the path of the TempPhotos copy.
        /// </summary>
        public string ImageFilePath { get; set; } = "";
        public string CategoryText { get; set; } = "";
        public string CollectionViewBackgroundColor { get; set; } = "White";
        /// <summary>
        /// SaveProjectPhoto sets it to true every time, and GetNumberOfProjectPhotosToUpload counts
        /// the rows where it is set.
        /// </summary>
        public bool IsMarkedForSynchronization { get; set; } = false;
        /// <summary>
        /// Joins the parts with no separators. CategoryText is empty unless GetProjectPhotoList
        /// filled it while loading thumbnails.
        /// </summary>
        public string SearchText { get { return ProjectNumber + ProjectTitle + CategoryText + DateTaken.ToString("yyyy-MM-dd"); } }

        /// <summary>
        /// The backing property is ignored by the table mapping too, so the preview is never
        /// persisted.
        /// </summary>
        [Ignore]
        private CFileAttachment imageAttachment { get; set; } = new CFileAttachment();
        [Ignore]
        public CFileAttachment ImageAttachment {
            get { return imageAttachment; } 
            set { 
                imageAttachment = value;
                this.RaisePropertyChanged("ImageAttachment");
            }
        }
        [Ignore]
        public static List<int> PhotoWidths { get; set; } = new List<int>() { 90, 165, 300 };

        /// <summary>
        /// The null check keeps raising from throwing when no view has subscribed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Event args with a null name tell bindings that every property changed. With no
        /// subscribers the event is null, and the resulting exception is swallowed by the empty
        /// catch.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
            catch { }
        }

        /// <summary>
        /// CreateTable runs first so the count query also works before any photo has ever been
        /// saved.
        /// </summary>
        public static int GetNumberOfProjectPhotosToUpload()
        {
            SQLiteConnection db = CSQLite.GetSQLiteConnectionObject();
            db.CreateTable<CProjectPhoto>();
            return db.Table<CProjectPhoto>().Where(o => o.IsMarkedForSynchronization == true).Count();
        }

        /// <summary>
        /// Builds the list in stages: local rows, then optional API rows, then the job-number,
        /// sync-flag and deleted filters in that order, then optional previews. Any exception is
        /// reported and the list is returned as built so far.
        /// </summary>
        public static async Task<List<CProjectPhoto>> GetProjectPhotoList(CProjectPhotosSearchCriteria SearchCriteria)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            List<CProjectPhoto> ProjectPhotoList = new List<CProjectPhoto>();

            try
            {
                SQLiteConnection db = CSQLite.GetSQLiteConnectionObject();
                db.CreateTable<CProjectPhoto>();

                // Loads the whole table and filters it in memory; an id above 0 narrows the list
                // to that single row.
                if (SearchCriteria.SQLiteID > 0)
                {
                    //Local Storage request
                    ProjectPhotoList = db.Table<CProjectPhoto>().ToList().FindAll(o => o.SQLiteID == SearchCriteria.SQLiteID);
                }
                else
                {   //Local storage request of all records
                    ProjectPhotoList = db.Table<CProjectPhoto>().ToList();
                }

                // API photos are appended after the local ones, and no duplicates are removed.
                if (SearchCriteria.GetPhotosFromApi == true)
                {
                    CRequestParameters RequestParameters = new CRequestParameters();
                    RequestParameters.RequestURL = JobsControllerURL + "GetPhotos";

                    ResponseMessage = await new CRequests().GetDataFromApi(RequestParameters);
                    // A failed API call returns the local rows straight away, so the filters and
                    // previews below are skipped.
                    if (!ResponseMessage.IsSuccessStatusCode)
                        return ProjectPhotoList;

                    // The response body is a JSON string that itself contains JSON, so it is
                    // deserialized twice: first to a string, then to the list.
                    string SerializedObject = JsonConvert.DeserializeObject<string>(await ResponseMessage.Content.ReadAsStringAsync());
                    ProjectPhotoList.AddRange(JsonConvert.DeserializeObject<List<CProjectPhoto>>(SerializedObject));
                }

                // An empty JobNumber skips this filter.
                if(SearchCriteria.JobNumber.Length > 0)
                    ProjectPhotoList = ProjectPhotoList.FindAll(o => o.ProjectNumber == SearchCriteria.JobNumber);

                if (SearchCriteria.IsMarkedForSynchronization == true)
                    ProjectPhotoList = ProjectPhotoList.FindAll(o => o.IsMarkedForSynchronization == true);

                if (SearchCriteria.FilterDeleted == true)
                    ProjectPhotoList = ProjectPhotoList.FindAll(o => o.Deleted == 0);

                

                //Pre-load the images from files and convert them into FileAttachment objects.
                if (SearchCriteria.GetImageThumbnails == true)
                {
                    // TempPhotos is wiped and recreated on every preview load, so files copied
                    // there by earlier loads do not survive.
                    GenerateProjectPhotosDirectory(true);
                    
                    foreach (CProjectPhoto ProjectPhoto in ProjectPhotoList)
                    {
                        ProjectPhoto.CategoryText = GetCategoryText(ProjectPhoto.Category);
                        // Local photos get a fresh TempPhotos copy of their saved file under the
                        // same name, and the preview is built from that copy. Photos without a
                        // local id but with an S3GUID are loaded from the remote URL. Photos with
                        // neither get no attachment.
                        if (ProjectPhoto.SQLiteID > 0)
                        {
                            string FileDestPath = GetTempPhotosDirectory() + ProjectPhoto.GetAttachmentFileName();
                            if (DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().CopyFile(GetSavedPhotosDirectory() + ProjectPhoto.GetAttachmentFileName(), FileDestPath))
                            {
                                ProjectPhoto.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(FileDestPath);
                                ProjectPhoto.ImageFilePath = FileDestPath;
                            }
                            else
                            {
                                // When the saved file cannot be copied, a placeholder image is
                                // shown instead.
                                ProjectPhoto.ImageAttachment = CFileAttachment.GetNoImageFileAttachment();
                            }
                        }
                        else if (ProjectPhoto.S3GUID.Length > 0)
                        {
                            string PhotosURL = Settings.PROJECT_PHOTO_URL;
                            // Daily job log photos live under a different base URL than the other
                            // categories.
                            if (ProjectPhoto.Category == eCategory.Daily_Job_Logs)
                                PhotosURL = Settings.DAILY_JOB_LOG_PHOTO_URL;

                            ProjectPhoto.ImageAttachment = CFileAttachment.GetFileAttachmentImageFromAmazon(PhotosURL, ProjectPhoto.S3GUID, 300, 0);
                        }

                    }
                } 




            }
            catch (System.Exception ex)
            {
                // The error goes to Raygun instead of the caller, who still receives a list.
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(ex);
            }

            return ProjectPhotoList;
        }
        
        /// <summary>
        /// Sends one pending change to the server, either a delete or a save, and removes the local
        /// copy once the server accepts it.
        /// </summary>
        public async Task<HttpResponseMessage> UploadProjectPhoto()
        {
            // Starts as NotFound so that a thrown exception, or the missing-data case, still hands
            // the caller a non-success response.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);

            try
            {
                CRequestParameters RequestParameters = new CRequestParameters();

                //Determine which resource we are saving to
                if (this.Category == eCategory.Daily_Job_Logs)
                {
                    RequestParameters.RequestURL = DailyJobLogsControllerURL;
                    // Changes this object's own DateTaken before it is posted.
                    this.DateTaken = CDateHelper.CompensateDateForLocalTimeAdjustment(this.DateTaken);         //Timezone correction 
                }
                else
                    RequestParameters.RequestURL = JobsControllerURL;

                //Determine which action we are taking
                if (Deleted == 1 && this.IsMarkedForSynchronization == true)     //Delete Project Photo
                {
                    RequestParameters.RequestURL = RequestParameters.RequestURL + "DeletePhoto";
                    if (this.Category == ProjectPhotos.CProjectPhoto.eCategory.Daily_Job_Logs)      //DailyJobLog photos have no sql database, only cloud storage.
                    {
                        RequestParameters.UriParameterNames = new List<string> { "S3GUID" };
                        RequestParameters.UriParameterValues = new List<string> { this.S3GUID };
                    }
                    else
                    {   //ProjectPhotos have sql database rows.
                        RequestParameters.UriParameterNames = new List<string> { "PhotoID" };
                        RequestParameters.UriParameterValues = new List<string> { this.PhotoID.ToString() };
                    }
                    ResponseMessage = await new CRequests().DeleteFromApi(RequestParameters);
                }
                else                            //Upload Project Photo
                {
                    RequestParameters.RequestURL = RequestParameters.RequestURL + "SavePhoto";
                    // An empty S3GUID means the photo was never uploaded. The saved file is read
                    // as base64 into S3GUID; a result shorter than 20 characters counts as missing
                    // data, and the local row and file are removed.
                    if (this.S3GUID.Length == 0)
                    {
                        this.S3GUID = CImageHelper.GetBase64JPEGStringFromFilePath(GetSavedPhotosDirectory() + this.GetAttachmentFileName());
                        if(this.S3GUID.Length < 20)     //check if we selected the original file
                        {
                            DeleteProjectPhotoFromStorage();
                            ResponseMessage.ReasonPhrase = "Photo data is missing from storage. Please re-select from photo gallery and try again.";
                            return ResponseMessage;
                        }
                    }

                    // The whole object is serialized as the body, with the base64 image carried in
                    // S3GUID.
                    RequestParameters.RequestBody = this;
                    ResponseMessage = await new CRequests().PostToApi(RequestParameters);

                    //Remove the millions of characters that are in the S3GUID property (to avoid memory and storage issues).
                    if (this.S3GUID.Length > 100)
                    {
                        this.S3GUID = "";
                    }
                }

                // Applies to both deletes and saves. After success the photo exists only on the
                // server.
                if (ResponseMessage.IsSuccessStatusCode)
                {
                    DeleteProjectPhotoFromStorage();
                }

            }
            catch (System.Exception ex)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(ex);
            }

            return ResponseMessage;
        }

        /// <summary>
        /// Deletes the saved image file and then the row, matched by SQLiteID. If the file delete
        /// throws, the row stays and the method returns false.
        /// </summary>
        public bool DeleteProjectPhotoFromStorage()
        {
            bool RetVal = false;
            try
            {
                SQLiteConnection db = CSQLite.GetSQLiteConnectionObject();
                db.CreateTable<CProjectPhoto>();
                DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().DeleteFile(GetSavedPhotosDirectory() + this.GetAttachmentFileName());

                db.Delete(this);
                RetVal = true;
            }
            catch (System.Exception ex) { RetVal = false; }

            return RetVal;
        }

        public bool SaveProjectPhoto()
         {
            bool RetVal = false;
            try
            {
                GenerateProjectPhotosDirectory(false);
                
                this.IsMarkedForSynchronization = true;
                // A soft-deleted photo that never reached the server needs no delete request, so
                // it is removed locally instead of being queued.
                if (this.Deleted == 1 && this.S3GUID.Length == 0)       //Return to the local photo. (If we are deleting it and it was never uploaded, then just remove it from the app. 
                    return DeleteProjectPhotoFromStorage();             //I know it sounds weird to "DELETE" the photo when we are "SAVING" it, but the thing is we are using a softdelete).

                SQLiteConnection db = CSQLite.GetSQLiteConnectionObject();
                db.CreateTable<CProjectPhoto>();
                
                // Insert fills in the auto-increment SQLiteID. That must happen before the copy
                // below, because the saved file name is built from the id.
                if (this.SQLiteID < 1)
                    db.Insert(this);
                else
                    db.Update(this);

                // The image file is copied only for photos not yet uploaded. A photo that already
                // has an S3GUID returns true without a file copy.
                if(this.S3GUID.Length == 0)
                    RetVal = DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().CopyFile(this.ImageFilePath, GetSavedPhotosDirectory() + GetAttachmentFileName());
                else //DailyJobLogs messed things up add a patch here so it works.
                    RetVal = true;
            }
            catch (System.Exception ex) { Raygun4Xamarin.Forms.RaygunClient.Current.Send(ex); }

            return RetVal;

         }

        /// <summary>
        /// Creates ProjectPhotos with TempPhotos and SavedPhotos under the external root. Passing
        /// true first deletes TempPhotos and its contents. Any failure returns false.
        /// </summary>
        public static bool GenerateProjectPhotosDirectory(bool DeleteTempPhotos)
        {
            bool RetVal = false;
            try
            {
                string extDir = DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().GetExternalRootPath();
                DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().CreateDirectory(extDir, "ProjectPhotos");
                extDir = extDir + "/ProjectPhotos";

                //The TempPhotos directory is where the thumbnails are generated for loading into UI list views. 
                //This multi-step process with TempPhotos makes it so that we don't have to save multiple image resolutions to disk.
                //Images are saved in the SavedPhotos directory at the highest resolution allowed, then they are flushed
                //to TempPhotos and generated into the thumbnail size in real time for loading into the UI. This way, we can have
                //multiple thumbnail resolutions for 1 image without having to store each image size to disk.
                if (DeleteTempPhotos == true)
                    DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().DeleteDirectory(extDir + "/TempPhotos");
                DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().CreateDirectory(extDir, "TempPhotos");
                DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().CreateDirectory(extDir, "SavedPhotos");

                RetVal = true;
            }
            catch (System.Exception ex) { RetVal = false; }

            return RetVal;
        }

        /// <summary>
        /// An SQLiteID of 42 gives "42.jpeg". Before insert the id is 0, which gives "0.jpeg".
        /// </summary>
        public string GetAttachmentFileName()
        {
            return this.SQLiteID.ToString() + ".jpeg";
        }
        
        /// <summary>
        /// Both directory helpers end in a slash so callers can append GetAttachmentFileName
        /// directly.
        /// </summary>
        public static string GetSavedPhotosDirectory()
        {
            return DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().GetExternalRootPath() + "/ProjectPhotos/SavedPhotos/";
        }
        public static string GetTempPhotosDirectory()
        {
            return DependencyService.Get<PrileLix.DependencyServices.IFileUtility>().GetExternalRootPath() + "/ProjectPhotos/TempPhotos/";
        }

        /// <summary>
        /// Display names for the UI; any value without a case, such as 7, returns an empty string.
        /// </summary>
        public static string GetCategoryText(eCategory Category)
        {
            string CategoryText = "";
            switch (Category)
            {
                case eCategory.Marketing:
                    CategoryText = "Marketing";
                    break;
                case eCategory.Construction_Photos:
                    CategoryText = "Construction Photos";
                    break;
                case eCategory.Estimating_Site_Visits:
                    CategoryText = "Estimating Site Visits";
                    break;
                case eCategory.Existing_Conditions:
                    CategoryText = "Existing Conditions";
                    break;
                case eCategory.Progress_Report_Photos:
                    CategoryText = "Progress Report Photos";
                    break;
                case eCategory.Inspection_Photos:
                    CategoryText = "Inspection Photos";
                    break;
                case eCategory.Deliveries_and_Pickups:
                    CategoryText = "Deliveries and Pickups";
                    break;
                case eCategory.Operations_and_Maintenance:
                    CategoryText = "Operations and Maintenance";
                    break;
                case eCategory.Punchlist:
                    CategoryText = "Punchlist";
                    break;
                case eCategory.Daily_Job_Logs:
                    CategoryText = "Daily Job Logs";
                    break;

            }
            return CategoryText;
        }
        /// <summary>
        /// Built once from Settings.API_URL; action names such as GetPhotos, SavePhoto and
        /// DeletePhoto are appended to these.
        /// </summary>
        private static string JobsControllerURL = Settings.API_URL + "Jobs/";
        private static string DailyJobLogsControllerURL = Settings.API_URL + "DailyJobLogs/";

    }

    /// <summary>
    /// The defaults select all local rows with previews, no API fetch and no filters.
    /// </summary>
    public class CProjectPhotosSearchCriteria
    {
        public int SQLiteID = 0;
        public string JobNumber = "";
        public bool IsMarkedForSynchronization = false;
        public bool GetPhotosFromApi = false;
        public bool GetImageThumbnails = true;
        public bool FilterDeleted = false;
    }


}
