using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using SQLite;
using Newtonsoft.Json;
using PrileLix.Utility;
using System.ComponentModel;
using Xamarin.Forms.Internals;
using Xamarin.Forms;
using PrileLix.Model;
using PrileLix.Contacts;

namespace PrileLix.Punchlist
{
    [Table("tProjects")]
    public class CProject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Class Properties
        static string PunchlistControllerURL = Settings.API_URL + "Punchlist/";
        public static int NumberOfApiCalls = 1;

        [PrimaryKeyAttribute, AutoIncrementAttribute, ColumnAttribute("_id")]
        public int SQLiteID { get; set; }
        public int ProjectID { get; set; }
        public string ProjectNumber { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public bool UseProjectSpecificIdentifier { get; set; } = true;
        public DateTime LastCachedDate { get; set; } = new DateTime(1900, 1, 1);
        bool isProjectSelected { get; set; }
        public bool IsProjectSelected
        {
            get { return isProjectSelected; }
            set { isProjectSelected = value; RaisePropertyChanged(nameof(IsProjectSelected)); }
        }
        
        [Ignore]
        bool isVisible { get; set; } = true;
        [Ignore]
        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; RaisePropertyChanged(nameof(IsVisible)); }
        }

        [Ignore]
        public List<CDeficiency> Deficiencies { get; set; } = new List<CDeficiency>();

        [Ignore]
        public List<CCostCode> CostCodes { get; set; } = new List<CCostCode>();

        [Ignore]
        public List<CCompany> Companies { get; set; } = new List<CCompany>();

        [Ignore]
        public List<CArea> Areas { get; set; } = new List<CArea>();
        #endregion

        #region Custom events
        protected void RaisePropertyChanged(string propertyName = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        /// <summary>
        /// A null property name tells bindings that every property changed.
        /// </summary>
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                // With no subscribers the event is null and the resulting exception is swallowed
                // by the catch.
                PropertyChanged.Invoke(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception Ex)
            {

            }
        }
        #endregion

        #region API Methods     
        //Populates project, deficiency, and report list where appropriate, retains local changes, and removes completed deficiencies based on retention dates
        public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
        {
            // Both snapshots are taken before anything below is deleted, so local edits and
            // pending images can still be compared against the API data.
            List<CDeficiency> LocalDeficiencies = CDeficiency.GetFromStorage(new CDeficiencySearchCriteria { GetAllDeficiencies = true });
            List<CDeficiencyImage> LocalDeficiencyImages = CDeficiencyImage.GetDeficiencyImagesToUpload();
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CProject>();
            DatabaseConnection.CreateTable<CDeficiency>();           
            DatabaseConnection.CreateTable<CDeficiencyImage>();
            DatabaseConnection.CreateTable<CCostCode>();
            DatabaseConnection.CreateTable<CCompany>();
            DatabaseConnection.CreateTable<CArea>();
            DatabaseConnection.CreateTable<CAreaItem>();
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = PunchlistControllerURL + "GetProject";
            CProject APIProject = new CProject();

            // An invalid job returns NotFound without a request. The tables above are still
            // created.
            if (!CJob.IsValidJobNumber(Job))
            {
                return ResponseMessage;
            }

            try
            {
                //Send request to api for project data
                CRequestParameters Params = new CRequestParameters();
                Params.RequestURL = RequestURL;
                Params.UriParameterNames = new List<string> { "Job" };
                Params.UriParameterValues = new List<string> { Job };

                if (TimeoutLimit != null)
                {
                    Params.UseTimeout = true;
                    Params.Timeout = TimeoutLimit.Value;
                }

                ResponseMessage = await new CRequests().GetDataFromApi(Params);

                //If we didn't get any data, we are probably in airplane mode, don't set the project to the blank project
                if (!ResponseMessage.IsSuccessStatusCode)
                    return ResponseMessage;

                string JsonData = JsonConvert.DeserializeObject<string>(await ResponseMessage.Content.ReadAsStringAsync());
                APIProject = JsonConvert.DeserializeObject<CProject>(JsonData);

                // Marks when this project was last refreshed from the API.
                APIProject.LastCachedDate = DateTime.Now;

                //Delete all unsynchronized deficiencies for project from the local DB (they are not in the api return, which would lead to additional unintended delete
                List<CDeficiency> UnsynchronizedDeficiencies = LocalDeficiencies.Where(t => t.Synchronize == false && t.ProjectID == APIProject.ProjectID && !LocalDeficiencyImages.Exists(x => x.DeficiencyGUID == t.DeficiencyGUID)).ToList();
                // This guard avoids running "IN ( )" with an empty list, which is invalid SQL.
                if (UnsynchronizedDeficiencies.Count > 0)
                {
                    // The IDs are ints, so the joined list holds only digits. tItems rows are tied
                    // to a deficiency by its SQLite ID, so both tables are cleared with the same
                    // list.
                    DatabaseConnection.Execute("DELETE FROM tDeficiencies WHERE _id IN ( " + string.Join(", ", UnsynchronizedDeficiencies.Select(t => t.SQLiteID)) + ");");
                    DatabaseConnection.Execute("DELETE FROM tItems WHERE DeficiencyID IN ( " + string.Join(", ", UnsynchronizedDeficiencies.Select(t => t.SQLiteID)) + ");");
                }

                //Create individual lists of child data to save to local storage
                List<CCostCode> CostCodes = new List<CCostCode>();
                List<CCompany> Companies = new List<CCompany>();
                List<CArea> Areas = new List<CArea>();
                List<CAreaItem> AreaItems = new List<CAreaItem>();
                List<CDeficiency> Deficiencies;

                //Set child data lists equal to the lists in APIProject
                CostCodes.AddRange(APIProject.CostCodes);
                Companies.AddRange(APIProject.Companies);
                Areas.AddRange(APIProject.Areas);
                foreach(CArea Area in APIProject.Areas)
                {
                    AreaItems.AddRange(Area.AreaItems);
                }

                //Set the company job for all companies to the project number because they aren't set on response
                Companies.ForEach(t => t.Job = Job);

                //Delete all data from local storage for project
                ////////////////////////////////////////////////////////////////////////////////////////////////////
                //Delete Company, CostCodes, Areas, AreaItems, and Deficiencies for project selected
                DatabaseConnection.Table<CCostCode>().Delete(t => t.ProjectNumber == APIProject.ProjectNumber);
                DatabaseConnection.Table<CCompany>().Delete(t => t.Job == APIProject.ProjectNumber);
                //For Area items, delete all items unassociated with a deficiency and linked to area being replaced
                List<CArea> AreaList = DatabaseConnection.Table<CArea>().Where(t => t.ProjectID == APIProject.ProjectID).ToList();
                foreach(CArea Area in AreaList)
                {
                    // Items with a nonzero DeficiencyID belong to a deficiency and are kept.
                    DatabaseConnection.Table<CAreaItem>().Delete(t => t.AreaID == Area.AreaID && t.DeficiencyID == 0);
                }
                //Delete all areas for project selected
                DatabaseConnection.Table<CArea>().Delete(t => t.ProjectID == APIProject.ProjectID);
                ////////////////////////////////////////////////////////////////////////////////////////////////////

                //Save project to the DB; the project will not have a SQLite ID so it will generate a new SQLite ID
                DatabaseConnection.Table<CProject>().Delete(t => t.ProjectNumber == APIProject.ProjectNumber);
                DatabaseConnection.Insert(APIProject);

                //Save all child data (CostCodes, Companies, Areas, AreaItems) for specified project number; use Replace to allow for insertion of specified Primary Key
                ////////////////////////////////////////////////////////////////////////////////////////////////////
                DatabaseConnection.InsertAll(CostCodes, true);
                DatabaseConnection.InsertAll(Companies, true);
                DatabaseConnection.InsertAll(Areas, true);
                DatabaseConnection.InsertAll(AreaItems, true);
                ////////////////////////////////////////////////////////////////////////////////////////////////////

                //Save deficiencies for project to DB except for deficiencies that have been modified locally
                Deficiencies = new List<CDeficiency>();
                Deficiencies.AddRange(APIProject.Deficiencies);
                //Remove deficiencies from API return object that have locally modified changes
                Deficiencies.RemoveAll(t => LocalDeficiencies.Exists(x => x.DeficiencyGUID == t.DeficiencyGUID && (x.Synchronize == true || LocalDeficiencyImages.Exists(y => y.DeficiencyGUID == x.DeficiencyGUID))));
                // The second argument makes this an insert-or-replace keyed on the primary key.
                // After the insert, each deficiency's SQLiteID is set, and the area item loop
                // below depends on that.
                DatabaseConnection.InsertAll(Deficiencies, true);

                //Update all associated areaitems with their corresponding deficiency id to platform sqlite id
                List<CAreaItem> DeficiencyAreaItems = new List<CAreaItem>();
                foreach(CDeficiency Deficiency in Deficiencies)
                {
                    foreach(CAreaItem Item in Deficiency.AreaItemList)
                    {
                        // Area items point at the local SQLite ID of their deficiency, not the
                        // server ID.
                        Item.DeficiencyID = Deficiency.SQLiteID;
                        DeficiencyAreaItems.Add(Item);
                    }
                }

                DatabaseConnection.InsertAll(DeficiencyAreaItems, true);
                ////////////////////////////////////////////////////////////////////////////////////////////////////
            }
            catch (Exception Ex)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(Ex);
                // A failure after a success status becomes 500, so callers do not treat a partial
                // save as success. Earlier failures keep their own status.
                if (ResponseMessage.IsSuccessStatusCode)
                    ResponseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
            }
            
            return ResponseMessage;
        }
        #endregion
        #region Local Storage Methods
        /// <summary>
        /// This filters the whole table in memory. An unknown job returns a new CProject with
        /// ProjectID 0 and empty lists.
        /// </summary>
        public static CProject GetProjectFromStorage(string JobNumber, bool PopulateData = true)
        {
            CProject ProjectToReturn = new CProject();
            //Initialize our temp connection
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CProject>();
            DatabaseConnection.CreateTable<CCostCode>();
            DatabaseConnection.CreateTable<CCompany>();
            DatabaseConnection.CreateTable<CArea>();
            DatabaseConnection.CreateTable<CAreaItem>();

            //Get the project
            ProjectToReturn = DatabaseConnection.Table<CProject>().ToList().Find(o => o.ProjectNumber == JobNumber) ?? new CProject();

            // Child lists are loaded only for a stored project and only when PopulateData is true.
            if (ProjectToReturn.ProjectID > 0 & PopulateData)
            {
                //Get the other data
                ProjectToReturn.Areas = DatabaseConnection.Table<CArea>().Where(o => o.ProjectID == ProjectToReturn.ProjectID).ToList();
                ProjectToReturn.CostCodes = DatabaseConnection.Table<CCostCode>().Where(o => o.ProjectNumber == ProjectToReturn.ProjectNumber).ToList();
                ProjectToReturn.Companies = DatabaseConnection.Table<CCompany>().Where(o => o.Job == ProjectToReturn.ProjectNumber).OrderBy(t => t.CompanyName).ToList();
                //Get area items just for corresponding area
                foreach (CArea Area in ProjectToReturn.Areas)
                {
                    // Only area items not yet tied to a deficiency are loaded, matching what
                    // GetFromAPI replaces.
                    Area.AreaItems = new List<CAreaItem>(DatabaseConnection.Table<CAreaItem>().Where(o => o.AreaID == Area.AreaID && o.DeficiencyID == 0).ToList());
                }   
            }

            return ProjectToReturn;
        }

        public static List<CProject> GetProjectListFromStorage(bool IncludeDefaultProjects)
        {
            List<CProject> ProjectList = new List<CProject>();

            //Initialize our temp connection
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CProject>();

            ProjectList = DatabaseConnection.Table<CProject>().ToList();

            // The default project exists only in this list. It has ProjectID 0 and is never
            // stored.
            CProject DefaultProject = new CProject();
            DefaultProject.ProjectName = CJob.GetDefaultJob().JobName;
            DefaultProject.ProjectNumber = CJob.GetDefaultJob().JobNumber;

            if (IncludeDefaultProjects)
                ProjectList.Add(DefaultProject);

            return ProjectList;
        }
        #endregion
    }
}
