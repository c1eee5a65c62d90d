/*
 * Models one file attachment that is kept as a row in a local SQLite table, exchanged as JSON with
 * the FileAttachments API and bound to the UI through change notifications. Records are read from
 * storage with in-memory filtering by a search criteria object, or fetched from the API. The API
 * fetch can also save image bytes into a photo cache and replace the matching stored rows. Single
 * files are downloaded on demand to a per-attachment path under CachedFiles, and setting
 * DateCached drives the icon, colour and size properties. Factory and preview methods fill
 * ImagePreviewImageSource from a cached file, a URL, a media plugin file or a bundled placeholder
 * image.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using SQLite;
using System.Linq;
using System.Net;
using System.IO;
using FFImageLoading.Forms;
using System.Collections.Specialized;
using Raygun4Xamarin.Forms;
using PrileLix.DependencyServices;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace PrileLix.Utility
{
    [Table("tFileAttachments")]
    public class CFileAttachment : INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int? SQLiteID { get; set; }
        /// <summary>
        /// Unique lets InsertOrReplace and InsertOrReplaceAll replace an existing row that has the
        /// same server FileID. A null FileID marks a local file that has not been uploaded, and
        /// GetCachedFilePath then keys it by TempFileGUID.
        /// </summary>
        [Unique]
        public int? FileID { get; set; }
        public int RecordID { get; set; }
        public bool Deleted { get; set; }
        public int NumPages { get; set; }
        public int FileSizeBytes { get; set; }
        public string FileName => OriginalFilename;
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Properties marked Ignore are not written to the SQLite table, and JsonIgnore keeps them
        /// out of API payloads. The image bytes and preview source therefore exist only in memory.
        /// </summary>
        [JsonIgnore, Ignore]
        private byte[] resizedByteArray { get; set; }
        [JsonIgnore, Ignore]
        public byte[] ResizedByteArray
        {
            get => resizedByteArray;
            set
            {
                resizedByteArray = value;
                RaisePropertyChanged("ResizedByteArray");
            }
        }
        [JsonIgnore, Ignore]
        public MediaFile MediaPluginFile { get; set; }
        public string ImageFilePath { get; set; }
        public bool SignedURLExpired { get; set; }
        [JsonIgnore, Ignore]
        private ImageSource imagePreviewImageSource { get; set; }
        [JsonIgnore, Ignore]
        public ImageSource ImagePreviewImageSource
        {
            get => imagePreviewImageSource;
            set
            {
                imagePreviewImageSource = value;
                RaisePropertyChanged("ImagePreviewImageSource");
            }
        }
        [JsonIgnore]
        private bool hasImage { get; set; }
        [JsonIgnore]
        public bool HasImage
        {
            get => hasImage;
            set
            {
                hasImage = value;
                RaisePropertyChanged("HasImage");
            }
        }

        [Ignore]
        public string AttachmentIcon
        {
            get
            {
                // The checks run in order, so a temporary local file wins even if it also has a
                // cache date or a URL. With none of the three set, no icon is shown.
                if (TempFileGUID.Length > 0)    //Temp File, gets different color
                    return "\uF058";

                if (DateCached.Year > 1900)    //Cached means it's stored on the device so it opens fast
                    return "\uF058";

                if (PreSignedURL.Length > 0)    //Needs to be downloaded when open
                    return "\uF0C2";

                return "";
            }
        }

        [Ignore]
        public string AttachmentIconColor
        {
            get
            {
                // Uses the same order of checks as AttachmentIcon, so the colour always matches
                // the chosen icon case.
                if (TempFileGUID.Length > 0)    //Temp File, gets different color
                    return "Red";

                if (DateCached.Year > 1900)    //Cached means it's stored on the device so it opens fast
                    return "ForestGreen";

                if (PreSignedURL.Length > 0)    //Needs to be downloaded when open
                    return "DeepSkyBlue";

                return "";
            }
        }
        [Ignore]
        public string AttachmentIconSize
        {
            get
            {
                // The default DateCached of 1900 falls below 2000, so any file that has never been
                // downloaded gets size 15. DownloadFromAPI sets DateCached to the current time,
                // which switches the size to 20.
                if (DateCached.Year < 2000) //Not Downloaded yet, icon in smaller
                    return "15";

                return "20";
            }
        }
        [Ignore]
        public bool IsVisible => !Deleted;
        #region Download Cache
        public enum eDocumentType
        {
            ATTACHMENT = 1,
            REFERENCE = 2,
            PURCHASE_ORDER = 3,
            EXTERNAL_DOC = 4,
            IMAGE = 5,
            DRAFT_PDF = 6,
            APPROVED_PDF = 7,
            EXECUTED_PDF = 8,
            NOT_SET = 99
        }
        public eDocumentType DocumentType { get; set; } = eDocumentType.ATTACHMENT;
        public int DisplayOrder { get; set; } = 99;
        public enum eRecordType
        {
            COMMITMENT = 1,
            CHANGE_ISSUE = 2,
            COMMITMENT_CHANGE_ORDER = 3,
            CHANGE_ORDER = 4,
            SPEC_SECTION = 5,
            SUBMITTAL_RECEIVED = 6,
            SUBMITTAL_RETURNED = 7,
            RFI = 8,
            RFI_ANSWER = 9,
            COMMITMENT_VARIABLE_ITEM_RECEIPT = 10,
            TRANSMITTAL = 11,
            MEETING = 12,
            SUBMITTAL = 13,
            SUBCONTRACT = 14,
            PRIME_CONTRACT = 15,
            SUBCONTRACT_COMPLIANCE_RECORD = 16,
            PP_DOCUMENT = 17,
            PP_ATTACHMENT = 18,
            PP_PDF = 19,
            DRAWING = 20,
            SUBCONTRACT_VERSION = 21,
            TRAINING_RECORD = 22,
            DRAWING_REFERENCES = 23,
            ADDRESSBOOK_COMPANY = 24,
            SMS_INJURY = 25,
            SMS_INCIDENT = 26,
            SMS_GOVERNMENT_INSPECTION = 27,
            SMS_AUDIT_INSPECTION = 28,
            SMS_SUPERVISOR_INSPECTION = 29,
            SCHEDULE_ATTATCHMENTS = 30,
            SCHEDULE_PDF = 31,
            SCHEDULE_FILE = 32,
            PUNCHLIST_DEFICIENCY = 33,
            FORM_BUILDER_FIELD_VALUE = 34,
            SUBCONTRACT_BID_ANALYSIS = 35,
            SUBCONTRACT_SCHEDULE_PDF = 36,
            PRIMECONTRACT_SCHEDULE_PDF = 37,
            QUALITY_ITP_ITEM = 38,
            LEGAL_NOTICE = 39,
            LEGAL_NOTICE_RECEIVED_PDF = 40,
            SITE_INSTRUCTION = 41,
            CCN = 42,
            FORM_SIGNED_PDF = 43,
            BID_ANALYSIS = 44,
            PROJECTION_REVISION = 45,
            PERFORMANCE_DEVELOPMENT_PLAN = 46,
            COMMITMENT_VERSION = 47,
            OWNER_REQUIRED_DOCUMENT = 48,
            TOOL_TRANSFER = 49,
            PROJECT_DATABASE = 50,
            PROGRESS_CERTIFICATE = 51,
            TOOL_MAINTENANCE_PLAN = 52,
            TOOL_MAINTENANCE_RECORD = 53,
            PROGRESS_CERTIFICATE_HOLDBACK_RELEASE_STAT_DEC = 54,
            CHANGE_ISSUE_RFQ = 55,
            CHANGE_DIRECTIVE = 56,
            CHANGE_DIRECTIVE_DEWS = 57,
            SUBCONTRACT_LNTP = 58,
            CASH_FLOW = 59,
            RFI_PDF_CACHE = 60,
            SUBMITTAL_PDF_CACHE = 61,
            NOT_SET = 99
        }
        public eRecordType RecordType { get; set; } = eRecordType.COMMITMENT;
        public string Job { get; set; } = "";
        public enum eAttachmentPosition
        {
            BEFORE_PURCHASE_ORDER = 1,
            AFTER_PURCHASE_ORDER = 2
        }
        public eAttachmentPosition AttachmentPosition { get; set; } = eAttachmentPosition.AFTER_PURCHASE_ORDER;
        public string MimeType { get; set; } = "";
        public static List<int> PhotoWidths { get; set; } = new List<int>() { 100, 650 };
        /// <summary>
        /// Built once from Settings.API_URL when the type is first used. Every API method appends
        /// its action name to this base.
        /// </summary>
        public static string FileAttachmentsControllerURL = Settings.API_URL + "FileAttachments/";
        public string OriginalFilename { get; set; } = "";
        public string S3GUID { get; set; } = "";
        public string Description { get; set; } = "";
        public string CreatedByUsername { get; set; } = "";
        public string CreatedByFullname { get; set; } = "";
        public DateTime CreatedDate { get; set; } = new DateTime(1900, 1, 1);
        public int Version { get; set; } = 1;
        public bool IsCurrentVersion { get; set; } = true;
        public double AspectRatio { get; set; } = 1;
        public double HorizontalDPI { get; set; } = 100;
        public double VerticalDPI { get; set; } = 100;
        [JsonIgnore]
        public Stream FileStream = new MemoryStream();
        public string PreSignedURL { get; set; } = "";
        public bool IsRemovable { get; set; } = true;
        public string TempFileGUID { get; set; } = "";
        public bool Synchronized { get; set; } = true;
        public string Base64Data { get; set; } = "";
        public string ImageURL { get; set; } = "";
        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// A null property name tells bindings that every property changed. If nothing is
        /// subscribed, the Invoke throws and the empty catch swallows it.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// JsonIgnore means the API never supplies this value, so it is set only by DownloadFromAPI
        /// or copied across in GetFromAPI. The 1900 default means the file is not cached.
        /// </summary>
        [JsonIgnore]
        public DateTime DateCached { get; set; } = new DateTime(1900, 1, 1);
        /// <summary>
        /// CreateTable runs first so the read works on a fresh database. The whole table is then
        /// loaded and each criterion that is set narrows the list in memory. A criterion left at
        /// zero, empty or NOT_SET is skipped, so an empty criteria object returns every stored row.
        /// For example, RecordID 12 with Job empty keeps rows whose RecordID is 12 from any job.
        /// </summary>
        public static List<CFileAttachment> GetFromStorage(CFileAttachmentSearchCriteria Criteria)
        {
            List<CFileAttachment> FileAttachmentsToReturn = new List<CFileAttachment>();

            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CFileAttachment>();

            FileAttachmentsToReturn = DatabaseConnection.Table<CFileAttachment>().ToList();

            if (Criteria.SQLiteID > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.SQLiteID != Criteria.SQLiteID);

            if (Criteria.FileID > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.FileID != Criteria.FileID);

            if (Criteria.S3GUID.Length > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.S3GUID != Criteria.S3GUID);

            if (Criteria.RecordType > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.RecordType != Criteria.RecordType);

            if (Criteria.RecordID > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.RecordID != Criteria.RecordID);

            // A row is kept only when its RecordID appears in the list, and this filter applies
            // together with the single RecordID filter above.
            if (Criteria.RecordIDs.Count > 0)
                FileAttachmentsToReturn.RemoveAll(t => !Criteria.RecordIDs.Exists(x => x == t.RecordID));

            if (Criteria.DocumentType != eDocumentType.NOT_SET)
                FileAttachmentsToReturn.RemoveAll(t => t.DocumentType != Criteria.DocumentType);

            if (Criteria.Job.Length > 0)
                FileAttachmentsToReturn.RemoveAll(t => t.Job != Criteria.Job);

            // Each image row gets a preview source before it is returned, so callers can bind the
            // list directly. See GetImagePreview for how the source is chosen.
            FileAttachmentsToReturn.Where(t => t.IsFileAttachmentImage()).ToList().ForEach(t =>
            {
                t.GetImagePreview();
            });

            return FileAttachmentsToReturn;
        }
        /// <summary>
        /// Sends the criteria as JSON in the SearchCriteria URI parameter and turns the response
        /// into attachments. Depending on the criteria, it can cache image files and replace the
        /// stored rows. On a failed status an empty list is returned. Any exception is sent to
        /// Raygun, and the method returns whatever was collected before the exception.
        /// </summary>
        public static async Task<List<CFileAttachment>> GetFromAPI(CFileAttachmentSearchCriteria Criteria)
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CFileAttachment>();

            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            List<CFileAttachment> FileAttachmentsToReturn = new List<CFileAttachment>();

            try
            {
                CRequestParameters r = new CRequestParameters
                {
                    RequestURL = FileAttachmentsControllerURL + "GetFileAttachments",
                    UriParameterNames = new List<string>() { "SearchCriteria" },
                    UriParameterValues = new List<string>() { JsonConvert.SerializeObject(Criteria) }               
                };

                // With no TimeoutLimit the request uses the default behaviour of CRequests.
                // DownloadFromAPI passes five seconds here.
                if(Criteria.TimeoutLimit != null)
                {
                    r.UseTimeout = true;
                    r.Timeout = Criteria.TimeoutLimit.Value;
                }

                responseMessage = await new CRequests().GetDataFromApi(r);

                if (!responseMessage.IsSuccessStatusCode)
                    return FileAttachmentsToReturn;

                string ResponseCollection = await responseMessage.Content.ReadAsStringAsync();
                // The body is a JSON string that itself holds the JSON list, so it is deserialized
                // twice: first to a string, then to the list.
                List<CFileAttachment> DownloadedAttachments = JsonConvert.DeserializeObject<List<CFileAttachment>>(JsonConvert.DeserializeObject<string>(ResponseCollection));

                if (Criteria.IncludeImagesOnly)
                    DownloadedAttachments.RemoveAll(o => !o.IsFileAttachmentImage());

                // Names shorter than five characters get a "tmp" prefix. "a.pd" becomes "tmpa.pd",
                // while "a.pdf", at exactly five characters, is kept as it is.
                DownloadedAttachments.ForEach(t => t.OriginalFilename = t.OriginalFilename.Length < 5 ? "tmp" + t.OriginalFilename : t.OriginalFilename);

                if (Criteria.DownloadImageCache)
                {
                    // ClearCache deletes the whole CachedPhotos directory first, so each cached
                    // download replaces every photo saved by an earlier run.
                    GenrerateCachcedPhotosDirectory(ClearCache: true);
                    foreach (CFileAttachment Attachment in DownloadedAttachments.Where(t => t.IsFileAttachmentImage()))
                    {
                        var FileUtility = DependencyService.Get<IFileUtility>();
                        // Each photo is saved as its S3GUID path segment plus ".jpeg", so rows
                        // with the same S3GUID write to the same file.
                        string messagingFilePath = GetCachedPhotosDirectory() + "/" + GetPathSegment(Attachment.S3GUID) + ".jpeg";
                        byte[] imageBytes = await CImageHelper.GetByteArrayFromURL(Attachment.PreSignedURL);
                        bool Success = await FileUtility.SaveFileAsync(messagingFilePath, imageBytes);
                        // In this branch only images whose bytes were saved are returned.
                        // Non-image attachments and failed saves are left out of the result and
                        // out of the SQLite write below.
                        if (Success)
                        {
                            Attachment.ImageFilePath = messagingFilePath;
                            Attachment.ImagePreviewImageSource = ImageSource.FromFile(Attachment.ImageFilePath);
                            Attachment.IsRemovable = false;
                            Attachment.HasImage = true;
                            FileAttachmentsToReturn.Add(Attachment);
                        }
                    }
                }
                else
                {
                    // In this branch every downloaded attachment is returned, and images get a
                    // preview that loads from their pre-signed URL.
                    DownloadedAttachments.Where(t => t.IsFileAttachmentImage()).ToList().ForEach(t => t.GetImagePreviewFromURL());
                    FileAttachmentsToReturn.AddRange(DownloadedAttachments);
                }

                if (Criteria.WriteToSQLite)
                {
                    // Reads the stored rows that match the same criteria. These rows are the ones
                    // that get replaced, and this read also builds their previews.
                    var Old = GetFromStorage(Criteria);
                    Old.ForEach(t =>
                    {
                        // When no returned attachment shares the FileID, a blank attachment stands
                        // in. Its FileID is null, so GetCachedFilePath gives it a new TempFileGUID
                        // path that never equals the old path, and the old cached file is deleted.
                        var NewFile = FileAttachmentsToReturn.Where(n => n.FileID == t.FileID).DefaultIfEmpty(new CFileAttachment()).FirstOrDefault();
                        string newPath = NewFile.GetCachedFilePath();
                        string oldPath = t.GetCachedFilePath();
                        if (newPath != oldPath)
                        {
                            if (DependencyService.Get<IFileUtility>().DoesFileExist(oldPath))
                                DependencyService.Get<IFileUtility>().DeleteFile(oldPath);
                        }
                        else
                        {
                            // The cache path is unchanged, so the file on disk is still valid.
                            // Carrying DateCached over keeps the row marked as cached after the
                            // replace.
                            NewFile.DateCached = t.DateCached;
                        }
                        DatabaseConnection.Delete(t);
                    });
                    // The old rows are deleted one by one first, then all new rows are written in
                    // one transaction. Stored rows that matched the criteria but were not returned
                    // by the API are gone afterwards.
                    DatabaseConnection.InsertOrReplaceAll(FileAttachmentsToReturn, runInTransaction: true);
                }
            }
            catch (Exception e)
            {
                RaygunClient.Current.Send(e);
            }

            return FileAttachmentsToReturn;
        }

        /// <summary>
        /// Makes sure the file is on disk at GetCachedFilePath and returns true when it is there or
        /// was saved. An existing file returns true at once without any network call.
        /// </summary>
        public async Task<bool> DownloadFromAPI(bool TimeoutQuickly = false)
        {
            string FilePath = GetCachedFilePath();
            if (DependencyService.Get<IFileUtility>().DoesFileExist(FilePath))
            {
                return true;
            }

            // With no pre-signed URL, the URL is looked up by FileID with a five second timeout
            // and without touching SQLite. Any result count other than exactly one removes the
            // cached path and reports failure.
            if (string.IsNullOrWhiteSpace(PreSignedURL))
            {
                if (FileID > 0)
                {
                    var file = await CFileAttachment.GetFromAPI(new CFileAttachmentSearchCriteria
                    {
                        FileID = FileID.Value,
                        WriteToSQLite = false,
                        TimeoutLimit = TimeSpan.FromSeconds(5)
                    });
                    if (file.Count == 1)
                        PreSignedURL = file.First().PreSignedURL;
                    else
                    {
                        DependencyService.Get<IFileUtility>().DeleteFile(FilePath);
                        return false;
                    }
                }
                
            }

            // The bytes are fetched with a fifteen second timeout and saved to the cached path.
            // Success stamps DateCached and writes this row back, which switches the icon and
            // colour to the cached case. A failed save removes whatever was written at the path.
            if (await DependencyService.Get<IFileUtility>().SaveFileAsync(FilePath, await CImageHelper.GetByteArrayFromURL(PreSignedURL, TimeSpan.FromSeconds(15))))
            {
                SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
                DateCached = DateTime.Now;
                DatabaseConnection.InsertOrReplace(this);
                return true;
            }
            else
            {
                DependencyService.Get<IFileUtility>().DeleteFile(FilePath);
                return false;
            }
        }
        #endregion Download Cache
        #region File Handling
        public string GetCachedFilePath()
        {
            if (FileID > 0)
                return DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/CachedFiles/" + GetPathSegment(S3GUID) + "/" + GetPathSegment(OriginalFilename);
            else
            {
                if (string.IsNullOrEmpty(TempFileGUID))
                    TempFileGUID = Guid.NewGuid().ToString();
                return DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/CachedFiles/" + GetPathSegment(TempFileGUID) + "/" + GetPathSegment(OriginalFilename);
            }

        }
        /// <summary>
        /// Reduces a value to its last path segment so stored names cannot reach outside the cache
        /// folder. Null becomes "", "a\..\b.pdf" becomes "b.pdf", and "." or ".." becomes "".
        /// </summary>
        private static string GetPathSegment(string value)
        {
            string segment = Path.GetFileName((value ?? "").Replace('\\', '/'));
            return segment == "." || segment == ".." ? "" : segment;
        }
        /// <summary>
        /// Returns true when there was no file to delete. It returns false if the delete call
        /// reports failure or throws.
        /// </summary>
        public bool DeleteCachedFile()
        {
            string FilePath = GetCachedFilePath();
            bool Success = true;
            try
            {
                if (DependencyService.Get<IFileUtility>().DoesFileExist(FilePath))
                    Success = DependencyService.Get<IFileUtility>().DeleteFile(FilePath);
            }
            catch
            {
                Success = false;
            }
            return Success;
        }
        /// <summary>
        /// Any exception from the file check is treated as the file being absent.
        /// </summary>
        public bool DoesFileExistInStorage()
        {
            string FilePath = GetCachedFilePath();
            try
            {
                return DependencyService.Get<IFileUtility>().DoesFileExist(FilePath);
            }
            catch
            {
                return false;
            }
        }
        #endregion File Handling
        #region API Calls
        /// <summary>
        /// Before posting, each attachment that has an ImageFilePath has S3GUID set to that image
        /// as a Base64 JPEG string. Each attachment with a TempFileGUID has S3GUID set to its
        /// cached file as a comma-prefixed Base64 string. The second pass runs after the first, so
        /// an attachment that matches both ends with its cached file content. The result is the
        /// status of the POST, or false if an exception occurred first, because the preset response
        /// is NotFound.
        /// </summary>
        public static async Task<bool> SaveFileAttachmentsToApi(List<CFileAttachment> FileAttachmentsToUpload)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);

            try
            {
                foreach (CFileAttachment File in FileAttachmentsToUpload.Where(t => (t.ImageFilePath ?? "").Length > 0))
                {
                    File.S3GUID = CImageHelper.GetBase64JPEGStringFromFilePath(File.ImageFilePath);
                }
                foreach (CFileAttachment File in FileAttachmentsToUpload.Where(t => (t.TempFileGUID ?? "").Length > 0))
                {
                    File.S3GUID = GetBase64StringFromFilePath(File.GetCachedFilePath());
                }
                CRequestParameters r = new CRequestParameters
                {
                    RequestURL = FileAttachmentsControllerURL + "SaveFileAttachments",
                    RequestBody = FileAttachmentsToUpload
                };
                ResponseMessage = await new CRequests().PostToApi(r);
            }
            catch (Exception e)
            {
                RaygunClient.Current.Send(e);
            }


            return ResponseMessage.IsSuccessStatusCode;
        }
        #endregion API Calls
        #region Image Manipulation
        /// <summary>
        /// Returns a blank attachment whose preview is the embedded placeholder image. HasImage is
        /// left false.
        /// </summary>
        public static CFileAttachment GetNoImageFileAttachment()
        {
            return new CFileAttachment()
            {
                ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif")
            };
        }
        /// <summary>
        /// Chooses the preview by MimeType alone. An "image" type points at the cached path even if
        /// the file has not been downloaded yet.
        /// </summary>
        public void SetupImagePreviewSource()
        {
            if(MimeType.Contains("image"))
            {
                ImagePreviewImageSource = ImageSource.FromFile(GetCachedFilePath());
                HasImage = true;
            }
            else
            {
                ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
                HasImage = false;
            }
        }
        /// <summary>
        /// A null path is treated as "". When no file exists at the path, the placeholder
        /// attachment is returned in place of the one being built, so ImageFilePath is not kept.
        /// </summary>
        public static CFileAttachment GetFileAttachmentPreviewFromFilePath(string FilePath)
        {
            FilePath = FilePath ?? "";
            CFileAttachment returnAttachment = new CFileAttachment();
            returnAttachment.ImageFilePath = FilePath;
            returnAttachment.ImagePreviewImageSource = ImageSource.FromFile(returnAttachment.ImageFilePath);
            if (DependencyService.Get<IFileUtility>().DoesFileExist(returnAttachment.ImageFilePath))
                returnAttachment.HasImage = true;
            else
                returnAttachment = GetNoImageFileAttachment();
            return returnAttachment;
        }
        /// <summary>
        /// A media file with no Path gives the placeholder. The preview source opens a new rotated
        /// stream each time the image loads. Any exception while setting up falls back to the
        /// placeholder.
        /// </summary>
        public static CFileAttachment GetFileAttachmentImageFromMediaPluginStream(MediaFile MediaPluginFile)
        {
            CFileAttachment returnAttachment = new CFileAttachment();
            if (MediaPluginFile.Path == null)
            {
                returnAttachment = GetNoImageFileAttachment();
                return (returnAttachment);
            }
            try
            {
                returnAttachment.MediaPluginFile = MediaPluginFile;
                returnAttachment.ImageFilePath = MediaPluginFile.Path;
                returnAttachment.ImagePreviewImageSource =
                        ImageSource.FromStream(() =>
                        {
                            return MediaPluginFile.GetStreamWithImageRotatedForExternalStorage();
                        });

                returnAttachment.HasImage = true;
                MediaPluginFile.GetStreamWithImageRotatedForExternalStorage().Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            {
                returnAttachment = GetNoImageFileAttachment();
            }
            return (returnAttachment);
        }
        /// <summary>
        /// Builds image URLs from base, GUID and size. SourceURL "base/", GUID "abc" and
        /// ThumbnailSize 100 give the preview "base/abc_100.jpg". StandardSize 0 gives ImageURL
        /// "base/abc.jpg", and 650 gives "base/abc_650.jpg". An empty GUID returns the placeholder.
        /// </summary>
        public static CFileAttachment GetFileAttachmentImageFromAmazon(string SourceURL, string GUID, int ThumbnailSize, int StandardSize)
        {
            if (GUID.Length > 0)
            {
                CFileAttachment returnAttachment = new CFileAttachment();
                returnAttachment.ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(SourceURL + GUID + "_" + ThumbnailSize.ToString() + ".jpg"));
                if (StandardSize == 0)
                {
                    returnAttachment.ImageURL = SourceURL + GUID + ".jpg";
                }
                else
                {
                    returnAttachment.ImageURL = SourceURL + GUID + "_" + StandardSize.ToString() + ".jpg";
                }
                returnAttachment.HasImage = true;
                return (returnAttachment);
            }
            else
            {
                return (GetNoImageFileAttachment());
            }
        }
        public static CFileAttachment GetFileAttachmentImageFromURL(string URL)
        {
            if (URL.Length > 0)
            {
                return new CFileAttachment
                {
                    ImageURL = URL,
                    ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(URL)),
                    HasImage = true
                };
            }
            else
            {
                return (GetNoImageFileAttachment());
            }
        }
        /// <summary>
        /// With no pre-signed URL only the placeholder is set, and HasImage keeps its current
        /// value.
        /// </summary>
        public void GetImagePreviewFromURL()
        {
            if(PreSignedURL.Length > 0)
            {
                ImageURL = PreSignedURL;
                ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(PreSignedURL));
                HasImage = true;
            }
            else
                ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
        }
        public void GetImagePreviewFromPath()
        {
            string FilePath = GetCachedFilePath();
            if (DependencyService.Get<IFileUtility>().DoesFileExist(FilePath))
            {
                ImagePreviewImageSource = ImageSource.FromFile(FilePath);
                HasImage = true;
            }
            else
            {
                ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
            }
        }
        /// <summary>
        /// Picks the preview source in priority order: the cached file on disk, then ImageURL, then
        /// PreSignedURL, then the placeholder. Only the first source that is present is tried.
        /// </summary>
        public void GetImagePreview()
        {
            string FilePath = GetCachedFilePath();
            if (DependencyService.Get<IFileUtility>().DoesFileExist(FilePath))
            {
                ImagePreviewImageSource = ImageSource.FromFile(FilePath);
                HasImage = true;
            }
            else if(ImageURL.Length > 0)
            {
                // An Expires query value is read as seconds after the Unix epoch and compared with
                // the current UTC time. A value of 3600, for example, means one hour after the
                // epoch. A URL with no Expires key is used without any check.
                NameValueCollection queryCollection = System.Web.HttpUtility.ParseQueryString(ImageURL);
                if (queryCollection.AllKeys.Contains("Expires"))
                {
                    DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    baseDate = baseDate.AddSeconds(System.Convert.ToDouble(queryCollection["Expires"]));
                    if (baseDate > DateTime.UtcNow)
                    {

                        ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(ImageURL));
                        HasImage = true;
                    }
                    else
                    {
                        // Records that the signed link has lapsed so callers can fetch a new one.
                        // Nothing here sets the flag back to false.
                        SignedURLExpired = true;
                        ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
                    }
                }
                else
                {
                    ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(ImageURL));
                    HasImage = true;
                }
            }
            else if(PreSignedURL.Length > 0)
            {
                NameValueCollection queryCollection = System.Web.HttpUtility.ParseQueryString(PreSignedURL);
                if (queryCollection.AllKeys.Contains("Expires"))
                {
                    DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    baseDate = baseDate.AddSeconds(System.Convert.ToDouble(queryCollection["Expires"]));
                    if (baseDate > DateTime.UtcNow)
                    {

                        ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(PreSignedURL));
                        HasImage = true;
                    }
                    else
                    {
                        SignedURLExpired = true;
                        ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
                    }
                }
                else
                {
                    ImagePreviewImageSource = ImageSource.FromUri(CUri.ParseUriForWebBrowser(PreSignedURL));
                    HasImage = true;
                }
            }
            else
            {
                ImagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
            }
        }
        /// <summary>
        /// Clears every image source this object holds and shows the placeholder. The preview is
        /// set through its private backing field, so no ImagePreviewImageSource change event is
        /// raised for it.
        /// </summary>
        public void ClearImageData()
        {
            ImageFilePath = "";
            ImageURL = "";
            ResizedByteArray = new byte[0];
            imagePreviewImageSource = ImageSource.FromResource("PrileLix.SharedResources.No_Image_Available.gif");
            HasImage = false;
        }
        /// <summary>
        /// Returns false if deleting or creating the directory throws. It returns true once the
        /// directory has been created, whether or not it was cleared first.
        /// </summary>
        public static bool GenrerateCachcedPhotosDirectory(bool ClearCache)
        {
            bool Success = false;
            try
            {
                if (ClearCache)
                {
                    DependencyService.Get<IFileUtility>().DeleteDirectory(GetCachedPhotosDirectory());
                }
                DependencyService.Get<IFileUtility>().CreateDirectory(GetCachedPhotosDirectory(), "");
                Success = true;
            }
            catch (Exception)
            {
                Success = false;
            }
            return (Success);
        }
        /// <summary>
        /// Photos cached by GetFromAPI go here, apart from the per-file CachedFiles tree used by
        /// GetCachedFilePath.
        /// </summary>
        public static string GetCachedPhotosDirectory()
        {
            return DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/CachedPhotos";
        }
        #endregion Image Manipulation
        public bool IsFileAttachmentImage()
        {
            // Substring checks are case-sensitive and match anywhere in the name. "photo.JPG"
            // counts only if MimeType contains "image", while "a.jpg.pdf" counts.
            if (OriginalFilename.Contains(".jpeg") || OriginalFilename.Contains(".jpg") || OriginalFilename.Contains(".png") || MimeType.Contains("image"))
                return true;

            return false;
        }
        public static string GetBase64StringFromFilePath(string FilePath)
        {
            string Base64String = "";

            try
            {
                // The result starts with a comma followed by the Base64 text of the file bytes, so
                // three bytes give "," plus four characters. A read error leaves the result as "".
                Base64String = string.Format(",{0}", Convert.ToBase64String(File.ReadAllBytes(FilePath)));
            }
            catch (Exception)
            {

            }

            return Base64String;
        }
    }
}
