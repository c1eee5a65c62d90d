/*
 * Models a punch-list deficiency or NCR record kept in a local SQLite database, with its area
 * selections, company and photos, and sends pending records to the server. GetFromStorage reads
 * the rows and rebuilds the parts that are not stored for each record: cloned areas with their
 * chosen item, the company, image previews, and display and search text. SaveDeficiency inserts a
 * new row first so SQLiteID exists, then writes photos and area-item links keyed on that ID, and
 * marks the record for upload through Synchronize. UploadDeficiencies posts the stored records and
 * deletes local rows whose images have no pending uploads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Xamarin.Essentials;
using SQLite;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net;
using Raygun4Xamarin.Forms;
using PrileLix.Utility;
using PrileLix.Contacts;
using PrileLix.DependencyServices;

namespace PrileLix.Punchlist
{
    /// <summary>
    /// Rows live in table tDeficiencies. Members marked Ignore are not columns; GetFromStorage
    /// rebuilds them in memory.
    /// </summary>
    [Table("tDeficiencies")]
    public class CDeficiency : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Local key assigned by SQLite on Insert. Photo folders, area-item links and image rows
        /// all refer to this value, not to DeficiencyID.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")] public int SQLiteID { get; set; }
        /// <summary>
        /// Server-side identifier. Zero means the record has not come back from the server yet:
        /// DeficiencyIDLabel then shows "Unsynchronized", and SaveDeficiency uses it to decide
        /// whether to stamp DateCreated.
        /// </summary>
        public int DeficiencyID { get; set; }
        public int DeficiencyNumber { get; set; }
        public int ParentDeficiencyID { get; set; }
        public int ProjectID { get; set; }
        public string DeficiencyGUID { get; set; } = "";
        public string Title { get; set; } = "";
        public string ProjectNumber { get; set; } = "";
        public string CostCode { get; set; } = "";
        public decimal CostEstimate { get; set; } = 0.00m;
        public string TimberlineVendorID { get; set; } = "";
        public string VendorNameLookup { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Source { get; set; } = "";
        public string LastUpdatedBy { get; set; } = "";
        public string Description { get; set; } = "";
        public string Comments { get; set; } = "";
        public string VelromexComments { get; set; } = "";
        public DateTime DateCreated { get; set; } = new DateTime(1900, 01, 01);
        public DateTime DateModified { get; set; } = new DateTime(1900, 01, 01);
        public DateTime DateAnticipatedCompletion { get; set; } = new DateTime(1900, 01, 01);
        public string RootCauseAnalysis { get; set; } = "";
        public string CorrectivePreventativeAction { get; set; } = "";
        public string ClosureWrittenByName { get; set; } = "";
        public string ClosureApprovedByName { get; set; } = "";
        public string ClosureCompletedByName { get; set; } = "";
        public string ClosureReviewedByName { get; set; } = "";

        /// <summary>
        /// Statuses are stored and serialized as their integer values, so renumbering a member
        /// changes how existing rows and payloads read back.
        /// </summary>
        public enum eDeficiencyStatus
        {
            NEW = 0,
            OPEN = 1,
            ISSUED_TO_TRADE = 5,
            PENDING_REINSPECTION = 10,
            UNFINISHED_WORK = 12,
            WARRANTY_WORK = 13,
            OWNER_REVIEW = 15,
            CLOSED = 20,
            VOID = 25,
            MERGED = 30
        }

        public enum eDeficiencyType
        {
            DEFICIENCY = 0,
            NCR = 1
        }

        public enum eDisposition
        {
            USE_AS_IS = 0,
            REPAIR_WORK = 1,
            RETURN_TO_SUPPLIER = 2,
            REJECT = 3
        }

        public eDeficiencyStatus Status { get; set; }
        public eDisposition? Disposition { get; set; }
        public eDeficiencyType? Type { get; set; }
        public int? ScheduleImpactDays { get; set; }
        /// <summary>
        /// Serialized as "Areas" in the upload body. UploadDeficiencies fills it from each area's
        /// SelectedAreaItem.
        /// </summary>
        [Ignore, JsonProperty(PropertyName = "Areas")] public List<CAreaItem> AreaItemList { get; set; } = new List<CAreaItem>();
        [Ignore] public CCompany SelectedCompany { get; set; } = new CCompany();
        /// <summary>
        /// Per-deficiency clones of the project's areas, each carrying its option list and its
        /// selected item; serialized as "AreaList".
        /// </summary>
        [Ignore, JsonProperty(PropertyName = "AreaList")] public List<CArea> AreaList { get; set; } = new List<CArea>();
        public int CompanyID { get; set; }
        public bool ContainsPhotos { get; set; }
        public bool IsRootCauseAnalysisRequired { get; set; }
        [Ignore] public ObservableCollection<CDeficiencyImage> DeficiencyImageList { get; set; } = new ObservableCollection<CDeficiencyImage>();
        [Ignore] CFileAttachment imageAttachment { get; set; } = new CFileAttachment();
        /// <summary>
        /// Raises a change notification so bindings refresh when a new attachment is assigned.
        /// </summary>
        [Ignore] public CFileAttachment ImageAttachment
        {
            get { return imageAttachment; }
            set
            {
                imageAttachment = value;
                RaisePropertyChanged("ImageAttachment");
            }
        }
        /// <summary>
        /// SaveDeficiency sets this to true. GetFromStorage with IncludeUnsynchronizedOnly keeps
        /// only rows where it is true.
        /// </summary>
        public bool Synchronize { get; set; }
        public int ClosureWrittenByID { get; set; }
        public DateTime? ClosureWrittenByDate { get; set; }
        public int ClosureApprovedByID { get; set; }
        public DateTime? ClosureApprovedByDate { get; set; }
        public int ClosureCompletedByID { get; set; }
        public DateTime? ClosureCompletedByDate { get; set; }
        public int ClosureReviewedByID { get; set; }
        public DateTime? ClosureReviewedByDate { get; set; }
        [Ignore, JsonIgnore]
        public bool Deleted { get; set; }

        /// <summary>
        /// Raises the event only when a handler is subscribed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "") { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); } }

        /// <summary>
        /// A null property name tells bindings that every property changed. With no subscriber the
        /// invocation throws, and the catch ignores it.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception ex)
            {
            }
        }
        [Ignore] public string CollectionViewBackgroundColor { get; set; } = "White";
        /// <summary>
        /// Examples: DeficiencyID 0 gives "Unsynchronized" whatever the type. An NCR with
        /// DeficiencyNumber 7 gives "NCR-007". A deficiency with number 7 gives "007" when
        /// UseProjectSpecificIdentifier is set, else its DeficiencyID, such as "4521". D3 pads to
        /// at least three digits, so 1234 stays "1234".
        /// </summary>
        [Ignore] public string DeficiencyIDLabel
        {
            get
            {
                if (DeficiencyID == 0)
                {
                    return "Unsynchronized";
                }
                else if (Type == eDeficiencyType.NCR)
                {
                    return "NCR-" + DeficiencyNumber.ToString("D3");
                }
                else
                {
                    if (UseProjectSpecificIdentifier)
                    {
                        return DeficiencyNumber.ToString("D3");
                    }
                    else
                    {
                        return DeficiencyID.ToString();
                    }
                }
            }
        }        
        /// <summary>
        /// Falls back to Description when Title is empty.
        /// </summary>
        [Ignore] public string ListViewTitle { get { if (Title.Length > 0) { return Title; } else { return Description; } } }
        [Ignore] public string CompanyOrVendorName { get; set; } = "";
        [Ignore] public string StatusText { get; set; } = "";
        [Ignore] public string SerializedAreaItemText { get; set; } = "";
        [Ignore] public string SearchText { get; set; } = "";
        /// <summary>
        /// GetFromStorage overwrites this from the search criteria. It picks between
        /// DeficiencyNumber and DeficiencyID in labels and search text.
        /// </summary>
        [Ignore] public bool UseProjectSpecificIdentifier { get; set; } = true;

        /// <summary>
        /// Counts rows marked Synchronize whose type is DEFICIENCY. A row with a null Type is
        /// counted by neither this method nor the NCR one.
        /// </summary>
        public static int GetNumberOfDeficienciesToUpload() { List<CDeficiency> DeficiencyList = GetFromStorage(new CDeficiencySearchCriteria { GetAllDeficiencies = true, IncludeUnsynchronizedOnly = true }); return DeficiencyList.Where(t => t.Type == CDeficiency.eDeficiencyType.DEFICIENCY).Count(); }
        public static int GetNumberOfNCRsToUpload() { List<CDeficiency> DeficiencyList = GetFromStorage(new CDeficiencySearchCriteria { GetAllDeficiencies = true, IncludeUnsynchronizedOnly = true }); return DeficiencyList.Where(t => t.Type == CDeficiency.eDeficiencyType.NCR).Count(); }

        public static int NumberOfApiCalls = 1;

        /// <summary>
        /// Built once, when the type is first used, from the value of Settings.API_URL at that
        /// moment.
        /// </summary>
        private static string PunchlistControllerURL = Settings.API_URL + "Punchlist/";
        /// <summary>
        /// Sends every stored record, not only those marked Synchronize, in one POST to
        /// SaveDeficiencies. On a success status each record is removed locally, taking its row and
        /// area-item links but keeping its photos, unless some image from
        /// GetDeficiencyImagesToUpload still refers to its SQLiteID. Any exception is reported to
        /// Raygun and the current response is returned; a failure before the POST leaves the
        /// initial NotFound response.
        /// </summary>
        public static async Task<HttpResponseMessage> UploadDeficiencies()
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string AddDeficiencyURL = PunchlistControllerURL + "SaveDeficiencies";
            try
            {
                CDeficiencySearchCriteria criteria = new CDeficiencySearchCriteria() { GetAllDeficiencies = true };

                List<CDeficiency> DeficiencyList = GetFromStorage(criteria);

                foreach (var Deficiency in DeficiencyList)
                {
                    // Copies each area's selected item into the flat list that is serialized as
                    // "Areas". GetFromStorage supplies an empty CAreaItem when an area has no
                    // selection, so those empty items are sent too.
                    foreach (var Area in Deficiency.AreaList) { Deficiency.AreaItemList.Add(Area.SelectedAreaItem); }
                }

                CRequestParameters HttpRequestParameters = new CRequestParameters();
                HttpRequestParameters.RequestURL = AddDeficiencyURL;
                HttpRequestParameters.RequestBody = DeficiencyList;

                ResponseMessage = await new CRequests().PostToApi(HttpRequestParameters);

                if (ResponseMessage.IsSuccessStatusCode)
                {
                    List<CDeficiencyImage> deficiencyImageList = CDeficiencyImage.GetDeficiencyImagesToUpload();
                    foreach (var Deficiency in DeficiencyList)
                    {
                        // Images are matched on the local SQLiteID, because image rows store it in
                        // their DeficiencyID.
                        if (deficiencyImageList.FindAll(o => o.DeficiencyID == Deficiency.SQLiteID).Count == 0)
                        {
                            Deficiency.DeleteDeficiencyFromStorage(false);
                        }                        
                    }
                }
            }
            catch (Exception Ex) { RaygunClient.Current.Send(Ex); }

            return ResponseMessage;
        }

        /// <summary>
        /// A nonzero ProjectID wins over GetAllDeficiencies. When neither is set the list stays
        /// empty. Exceptions are swallowed, so the returned list may be empty or only partly filled
        /// in.
        /// </summary>
        public static List<CDeficiency> GetFromStorage(CDeficiencySearchCriteria Criteria)
        {
            List<CDeficiency> DeficiencyList = new List<CDeficiency>();

            try
            {
                // Creating the tables first lets the queries below run on a fresh database;
                // CreateTable keeps any table that already exists.
                SQLiteConnection SQLiteConnectionObject = CSQLite.GetSQLiteConnectionObject();
                SQLiteConnectionObject.CreateTable<CDeficiency>();
                SQLiteConnectionObject.CreateTable<CArea>();
                SQLiteConnectionObject.CreateTable<CAreaItem>();
                SQLiteConnectionObject.CreateTable<CCompany>();
                SQLiteConnectionObject.CreateTable<CDeficiencyImage>();
                List<CArea> AreaList = new List<CArea>();
                List<CAreaItem> AreaItemList = new List<CAreaItem>();
                List<CCompany> CompanyList = new List<CCompany>();
                List<CDeficiencyImage> deficiencyImageList = new List<CDeficiencyImage>();


                if (Criteria.ProjectID != 0)
                {
                    DeficiencyList = SQLiteConnectionObject.Table<CDeficiency>().Where(t => t.ProjectID == Criteria.ProjectID).ToList();
                    AreaList = SQLiteConnectionObject.Table<CArea>().Where(t => t.ProjectID == Criteria.ProjectID).ToList();
                    foreach (var Area in AreaList) { AreaItemList.AddRange(SQLiteConnectionObject.Table<CAreaItem>().Where(t => t.AreaID == Area.AreaID)); }
                    // Companies are filtered by the criteria's ProjectNumber against the Job
                    // column, not by ProjectID.
                    CompanyList = SQLiteConnectionObject.Table<CCompany>().Where(t => t.Job == Criteria.ProjectNumber).ToList();
                    deficiencyImageList = SQLiteConnectionObject.Table<CDeficiencyImage>().ToList();
                }
                else if (Criteria.GetAllDeficiencies)
                {
                    DeficiencyList = SQLiteConnectionObject.Table<CDeficiency>().ToList();
                    AreaList = SQLiteConnectionObject.Table<CArea>().ToList();
                    AreaItemList = SQLiteConnectionObject.Table<CAreaItem>().ToList();
                    CompanyList = SQLiteConnectionObject.Table<CCompany>().ToList();
                    deficiencyImageList = SQLiteConnectionObject.Table<CDeficiencyImage>().ToList();
                }

                if (Criteria.IncludeUnsynchronizedOnly)
                {
                    // Keeps only rows that SaveDeficiency marked with Synchronize.
                    DeficiencyList.RemoveAll(t => t.Synchronize == false);
                }

                foreach (var Deficiency in DeficiencyList)
                {
                    Deficiency.UseProjectSpecificIdentifier = Criteria.UseProjectSpecificIdentifier;
                    Deficiency.AreaList.Clear();

                    // Areas are cloned so that setting SelectedAreaItem for one deficiency does
                    // not change the same area for another.
                    foreach (CArea area in AreaList.Where(t => t.ProjectID == Deficiency.ProjectID)) { Deficiency.AreaList.Add((CArea)area.Clone()); }
                    foreach (CArea Area in Deficiency.AreaList)
                    {
                        // Area items with DeficiencyID 0 form an area's option list, ordered by
                        // DisplayOrder. An item carrying a deficiency's SQLiteID records that
                        // deficiency's choice.
                        Area.AreaItems = new List<CAreaItem>(AreaItemList.Where(o => o.AreaID == Area.AreaID && o.DeficiencyID == 0).OrderBy(t => t.DisplayOrder).ToList());                        
                        // Takes the first link row for this deficiency and area, or an empty item
                        // when none exists.
                        Area.SelectedAreaItem = AreaItemList.ToList().FindAll(o => o.AreaID == Area.AreaID && o.DeficiencyID == Deficiency.SQLiteID).FirstOrDefault() ?? new CAreaItem();
                        // FindIndex gives -1 when no option has the selected item's AreaItemID.
                        Area.SelectedAreaItemIndex = Area.AreaItems.ToList().FindIndex(t => t.AreaItemID == Area.SelectedAreaItem.AreaItemID);
                    }

                    // Falls back to an empty CCompany when CompanyID matches nothing.
                    Deficiency.SelectedCompany = CompanyList.ToList().FindAll(t => t.CompanyID == Deficiency.CompanyID).FirstOrDefault() ?? new CCompany();
                    Deficiency.CompanyOrVendorName = Deficiency.SelectedCompany.CompanyName.Length > 0 ? Deficiency.SelectedCompany.CompanyName : "";
                    
                    Deficiency.DeficiencyImageList = new ObservableCollection<CDeficiencyImage>();
                    // Image rows are cloned per deficiency. They are linked through a DeficiencyID
                    // equal to the local SQLiteID.
                    foreach(CDeficiencyImage DeficiencyImage in deficiencyImageList.Where(o => o.DeficiencyID == Deficiency.SQLiteID)) { Deficiency.DeficiencyImageList.Add((CDeficiencyImage)DeficiencyImage.Clone()); }
                    foreach(var DeficiencyImage in Deficiency.DeficiencyImageList)
                    {
                        // Previews load from the saved-photos folder, where
                        // CopyTempPhotosToSavedPhotosFolder writes each image as its ImageGUID
                        // plus ".jpg".
                        DeficiencyImage.ImageAttachment = CFileAttachment.GetFileAttachmentPreviewFromFilePath(CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(Deficiency.SQLiteID) + "/" + DeficiencyImage.ImageGUID + ".jpg");
                    }
                    
                    Deficiency.StatusText = GetStatusText(Deficiency.Status);

                    // Search text is one lower-cased concatenation of fields, so a single
                    // substring check covers them all. For DeficiencyNumber 7 the number part is
                    // "007" + "7" = "0077", so both "007" and "7" match. A non-NCR record without
                    // project-specific IDs uses DeficiencyID instead.
                    if (Deficiency.Type == eDeficiencyType.NCR)
                    {
                        Deficiency.SearchText = (Deficiency.DeficiencyNumber.ToString("D3") + Deficiency.DeficiencyNumber.ToString() + Deficiency.DateModified.ToString("yyyy-MM-dd") + Deficiency.CompanyOrVendorName + Deficiency.CostCode + Deficiency.StatusText + Deficiency.Description).ToLower();
                    }
                    else
                    {
                        Deficiency.SearchText = ((Deficiency.UseProjectSpecificIdentifier == true ? Deficiency.DeficiencyNumber.ToString("D3") + Deficiency.DeficiencyNumber.ToString() : Deficiency.DeficiencyID.ToString()) + Deficiency.DateModified.ToString("yyyy-MM-dd") + Deficiency.CompanyOrVendorName + Deficiency.CostCode + Deficiency.StatusText + Deficiency.Description).ToLower();
                    }
                }

            }
            catch (Exception Ex)
            {

            }
            
            return DeficiencyList;
        }

        /// <summary>
        /// Returns false on any exception. Steps already done, such as the row insert, photo copies
        /// and area links, are not undone.
        /// </summary>
        public bool SaveDeficiency()
        {
            bool SaveSucceeded = false;
            DateModified = DateTime.Now;
            try
            {
                SQLiteConnection SQLiteConnectionObject = CSQLite.GetSQLiteConnectionObject();
                SQLiteConnectionObject.CreateTable<CDeficiency>();
                SQLiteConnectionObject.CreateTable<CAreaItem>();

                // A new record is inserted before anything else so that SQLite assigns SQLiteID.
                // The photo folder, image rows and area links below all need it.
                if (SQLiteID < 1)
                {
                    // Records that came from the server keep their DateCreated.
                    if (DeficiencyID == 0)
                    {
                        DateCreated = DateTime.Now;
                    }

                    DateModified = DateTime.Now;
                    // A new GUID is issued only on the first insert.
                    // CopyTempPhotosToSavedPhotosFolder copies it onto new image rows.
                    DeficiencyGUID = Guid.NewGuid().ToString();

                    SQLiteConnectionObject.Insert(this);
                }

                // The folder must exist before photos are copied into it. SQLiteID is already set
                // here, so the per-record folders are created too.
                GeneratePunchlistPhotosDirectory();
                CopyTempPhotosToSavedPhotosFolder();

                StatusText = GetStatusText(Status);
                // Unlike GetFromStorage, this takes the name from the record's CompanyName, not
                // from SelectedCompany.
                CompanyOrVendorName = CompanyName;
                if (Type == eDeficiencyType.NCR)
                {
                    SearchText = (DeficiencyNumber.ToString("D3") + DeficiencyNumber.ToString() + DateModified.ToString("yyyy-MM-dd") + CompanyOrVendorName + CostCode + StatusText + Description).ToLower();
                }
                else
                {
                    SearchText = ((UseProjectSpecificIdentifier == true ? DeficiencyNumber.ToString("D3") + DeficiencyNumber.ToString() : DeficiencyID.ToString()) + DateModified.ToString("yyyy-MM-dd") + DeficiencyNumber.ToString("D3") + CompanyOrVendorName + CostCode + StatusText + Description).ToLower();
                }
             
                foreach (CArea Area in AreaList)
                {
                    if (Area.SelectedAreaItem != null && Area.SelectedAreaItem != new CAreaItem())
                    {
                        // Removes the previous link for this area, so saving again replaces the
                        // old selection instead of adding another.
                        SQLiteConnectionObject.Table<CAreaItem>().Delete(o => o.DeficiencyID == SQLiteID && o.AreaID == Area.AreaID);
                        Area.SelectedAreaItem.DeficiencyID = 0;
                        // The key is cleared and DeficiencyID is set, so the inserted row is a
                        // link for this deficiency, separate from the option row with DeficiencyID
                        // 0.
                        Area.SelectedAreaItem.SQLiteID = 0;
                        Area.SelectedAreaItem.DeficiencyID = SQLiteID;
                        SQLiteConnectionObject.Insert(Area.SelectedAreaItem);
                    }                   
                }

                // Marks the record for the next upload. GetNumberOfDeficienciesToUpload counts
                // only such rows.
                Synchronize = true;

                // This write covers every column, including Synchronize and the dates, over the
                // row inserted above.
                SQLiteConnectionObject.InsertOrReplace(this);
                SaveSucceeded = true;
            }
            catch (Exception Ex)
            {
                SaveSucceeded = false;
            }

            return SaveSucceeded; 
        }

        /// <summary>
        /// Returns an empty string for a null Type.
        /// </summary>
        public string GetTypeText()
        {
            if (Type.HasValue)
            {
                switch(Type.GetValueOrDefault())
                {
                    case eDeficiencyType.DEFICIENCY:
                        return "Deficiency";
                    case eDeficiencyType.NCR:
                        return "NCR";
                }
            }
            
            return "";
        }

        /// <summary>
        /// A value outside the named members gives "Unknown". CDeficiencyStatusOption uses these
        /// texts as picker labels.
        /// </summary>
        public static string GetStatusText(eDeficiencyStatus Status)
        {
            string StatusText = "";

            switch (Status)
            {
                case eDeficiencyStatus.NEW:
                    StatusText = "New";
                    break;
                case eDeficiencyStatus.OPEN:
                    StatusText = "Open";
                    break;
                case eDeficiencyStatus.ISSUED_TO_TRADE:
                    StatusText = "Issued To Trade";
                    break;
                case eDeficiencyStatus.PENDING_REINSPECTION:
                    StatusText = "Pending Re-Inspection";
                    break;
                case eDeficiencyStatus.UNFINISHED_WORK:
                    StatusText = "Unfinished Work";
                    break;
                case eDeficiencyStatus.WARRANTY_WORK:
                    StatusText = "Warranty Work";
                    break;
                case eDeficiencyStatus.OWNER_REVIEW:
                    StatusText = "Owner Review";
                    break;
                case eDeficiencyStatus.CLOSED:
                    StatusText = "Closed";
                    break;
                case eDeficiencyStatus.VOID:
                    StatusText = "Void";
                    break;
                case eDeficiencyStatus.MERGED:
                    StatusText = "Merged";
                    break;
                default:
                    StatusText = "Unknown";
                    break;
            }

            return StatusText;
        }

        /// <summary>
        /// A null value, or one outside the named members, gives an empty string.
        /// </summary>
        public static string GetDispositionText(eDisposition? Disposition)
        {
            string DispositionText = "";

            if (Disposition != null)
            {
                switch (Disposition.GetValueOrDefault())
                {
                    case CDeficiency.eDisposition.USE_AS_IS:
                        DispositionText = "Use As Is";
                        break;
                    case CDeficiency.eDisposition.RETURN_TO_SUPPLIER:
                        DispositionText = "Return To Supplier";
                        break;
                    case CDeficiency.eDisposition.REJECT:
                        DispositionText = "Reject";
                        break;
                    case CDeficiency.eDisposition.REPAIR_WORK:
                        DispositionText = "Repair/Rework";
                        break;
                }

                return DispositionText;
            }

            return "";
        }

        /// <summary>
        /// Builds &lt;root&gt;/PunchlistPhotos and, once the record has a SQLiteID,
        /// &lt;SQLiteID&gt;/SavedPhotos beneath it. Returns false if a file utility call throws.
        /// </summary>
        public bool GeneratePunchlistPhotosDirectory()
        {
            bool Success = false;

            try
            {
                string DirectoryPath = DependencyService.Get<IFileUtility>().GetExternalRootPath();
                DependencyService.Get<IFileUtility>().CreateDirectory(DirectoryPath, "PunchlistPhotos");
                DirectoryPath += "/PunchlistPhotos";

                if (SQLiteID > 0)
                {
                    DependencyService.Get<IFileUtility>().CreateDirectory(DirectoryPath, SQLiteID.ToString());
                    DirectoryPath += "/" + SQLiteID.ToString();

                    DependencyService.Get<IFileUtility>().CreateDirectory(DirectoryPath, "SavedPhotos");
                }
                Success = true;
            }
            catch (Exception Ex)
            {
                Success = false;
            }

            return Success;
        }

        /// <summary>
        /// Rewrites this record's image rows from DeficiencyImageList and copies each image file
        /// into the saved folder. It needs SQLiteID to be set, which is why SaveDeficiency inserts
        /// the row first.
        /// </summary>
        public bool CopyTempPhotosToSavedPhotosFolder()
        {
            bool Success = false;

            try
            {
                SQLiteConnection SQLiteConnectionObject = CSQLite.GetSQLiteConnectionObject();
                SQLiteConnectionObject.CreateTable<CDeficiencyImage>();

                // All image rows for the record are deleted and then rewritten from the list, so
                // images removed from the list lose their rows.
                SQLiteConnectionObject.Table<CDeficiencyImage>().Delete(o => o.DeficiencyID == SQLiteID);
                // When no image already lives in the saved folder, the folder is deleted and then
                // recreated, dropping files left from earlier saves.
                if (!DeficiencyImageList.Any(o => (o.ImageAttachment.ImageFilePath ?? "").StartsWith(CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(SQLiteID))))
                    DependencyService.Get<IFileUtility>().DeleteDirectory(CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(SQLiteID));
                GeneratePunchlistPhotosDirectory();

                for (int i = 0; i < DeficiencyImageList.Count; i++)
                {
                    // Images without a GUID get one, because the GUID names the saved file.
                    if (DeficiencyImageList[i].ImageGUID.Length == 0) { DeficiencyImageList[i].ImageGUID = Guid.NewGuid().ToString(); }
                    if(DependencyService.Get<IFileUtility>().DoesFileExist(DeficiencyImageList[i].ImageAttachment.ImageFilePath))
                    {
                        string DestinationImageFilePath = CDeficiencyImage.GetSavedPunchlistDeficiencyPhotosPath(SQLiteID) + "/" + DeficiencyImageList[i].ImageGUID + ".jpg";
                        DependencyService.Get<IFileUtility>().CopyFile(DeficiencyImageList[i].ImageAttachment.ImageFilePath, DestinationImageFilePath);
                        // The copy may overwrite a file of the same name, so the image loader's
                        // disk cache for that path is cleared.
                        FFImageLoading.Forms.CachedImage.InvalidateCache(ImageSource.FromFile(DestinationImageFilePath),FFImageLoading.Cache.CacheType.Disk,true);
                    }
                    
                    DeficiencyImageList[i].DeficiencyID = SQLiteID;
                    // New images take the record's GUID and are inserted. Existing ones are
                    // written back with InsertOrReplace, which restores the rows deleted above.
                    if (DeficiencyImageList[i].SQLiteID < 1) { DeficiencyImageList[i].DeficiencyGUID = DeficiencyGUID; SQLiteConnectionObject.Insert(DeficiencyImageList[i]); }
                    else { SQLiteConnectionObject.InsertOrReplace(DeficiencyImageList[i]); }
                }
                Success = true;
            }
            catch (Exception Ex) { Success = false; }

            return Success;
        }

        /// <summary>
        /// Removes the area-item links and the row itself. Image rows and files are removed only
        /// when DeletePhotos is true; UploadDeficiencies passes false.
        /// </summary>
        public bool DeleteDeficiencyFromStorage(bool DeletePhotos)
        {
            bool DeleteSucceeded = false;

            try
            {
                SQLiteConnection SQLiteConnectionObject = CSQLite.GetSQLiteConnectionObject();
                SQLiteConnectionObject.Table<CAreaItem>().Delete(o => o.DeficiencyID == SQLiteID);
                if (DeletePhotos)
                {
                    CDeficiencyImage.DeleteDeficiencyImages(SQLiteID);
                }
                SQLiteConnectionObject.Delete(this);
                DeleteSucceeded = true;
            }
            catch (Exception Ex)
            {
                DeleteSucceeded = false;
            }

            return DeleteSucceeded;
        }

        /// <summary>
        /// MemberwiseClone is shallow. The clone shares AreaList, DeficiencyImageList and the other
        /// collections with the original.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
