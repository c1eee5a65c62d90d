/*
 * Maps drawing revisions in the local SQLite table tDrawingRevisions and joins each one to its
 * drawing, discipline and set for display. GetFromAPI fetches every revision of a job from the
 * Drawings API. It deletes that job's rows in all four tables and stores the revisions, together
 * with the drawings, disciplines and sets nested in the JSON. GetFromStorage later reads those
 * tables back, filters revisions by a CDrawingRevisionSearchCriteria and attaches the related
 * objects in memory. Both methods create any missing tables first, so either can run first on a
 * fresh database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Raygun4Xamarin.Forms;
using SQLite;
using Xamarin.Forms;
using Newtonsoft.Json;

using PrileLix;
using Task = System.Threading.Tasks.Task;

using PrileLix.Model;
using PrileLix.Utility;

namespace PrileLix.Drawings
{
  [Table("tDrawingRevisions")]
  public class CDrawingRevision : INotifyPropertyChanged
  {
    [PrimaryKey, AutoIncrement, Column("_id")]
    public int? SQLiteID { get; set; }
    [Unique]
    public int? RevisionID { get; set; }
    /// <summary>
    /// DrawingID is the join key matched against CDrawing.DrawingID in GetFromStorage.
    /// </summary>
    public int DrawingID { get; set; }
    public bool Deleted { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsPublished { get; set; }
    public string Job { get; set; } = "";
    public string RevisionNumber { get; set; } = "";
    public DateTime DrawingDate { get; set; } = new DateTime(1900, 1, 1);
    public DateTime ReceivedDate { get; set; } = new DateTime(1900, 1, 1);
    // any message passed along with this revision
    public string VelromexNotes { get; set; } = "";
    /// <summary>
    /// Computed and not stored; GetFromStorage returns deleted rows, so views use this to hide
    /// them.
    /// </summary>
    [Ignore]
    public bool IsVisible
    {
      get { return !Deleted; }
    }
    public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);

    #region Not DB columns
    /// <summary>
    /// These related objects are not stored with the revision; GetFromStorage fills them from the
    /// other tables, and in GetFromAPI they arrive nested in the JSON.
    /// </summary>
    [Ignore]
    public CDrawingDiscipline Discipline { get; set; } = new CDrawingDiscipline();
    [Ignore]
    public CDrawingSet Set { get; set; } = new CDrawingSet();
    [Ignore]
    public CDrawing Drawing { get; set; } = new CDrawing();
    [Ignore]
    public CFileAttachment ImageAttachment { get; set; } = new CFileAttachment();
    // Display text that combines drawing number, current revision, and drawing name
    [Ignore]
    public string DisplayNameText
    {
      get
      {
        // For a drawing with Number "A101" and Name "Plan" and RevisionNumber "3", this yields
        // "A101-3-Plan".
        if(this.Drawing != null)
        {
          return this.Drawing.Number + "-" + this.RevisionNumber + "-" + this.Drawing.Name;
        }
        return "";
      }
    }
    [Ignore]
    public string CollectionViewBackgroundColor { get; set; } = "White";
    #endregion

    #region INotifyPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    public void TriggerAllPropertiesChanged()
    {
      try
      {
        // Anything that binds to any property should rebind to itself
        this.PropertyChanged(this, new PropertyChangedEventArgs(null));
      }
      catch
      {
      }
    }
    #endregion

    #region Static DB and API Stuff
    /// <summary>
    /// Built once from Settings.API_URL when the type is first used; GetFromAPI appends the action
    /// name.
    /// </summary>
    private static string DrawingsControllerURL = Settings.API_URL + @"Drawings/";
    public static List<CDrawingRevision> GetFromStorage(CDrawingRevisionSearchCriteria Criteria)
    {
      List<CDrawingRevision> Result = new List<CDrawingRevision>();

      SQLiteConnection DBConnection = CSQLite.GetSQLiteConnectionObject();
      DBConnection.CreateTable<CDrawingRevision>();
      DBConnection.CreateTable<CDrawing>();
      DBConnection.CreateTable<CDrawingDiscipline>();
      DBConnection.CreateTable<CDrawingSet>();
      // All rows are loaded and then filtered in memory; a positive id or a non-empty Job narrows
      // the list, and Criteria.Job must not be null because its Length is read.
      Result = DBConnection.Table<CDrawingRevision>().ToList();

      #region Filter results
      // Depending on the criteria, some of result may be filtered out due to criteria settings
      // like request for a specific SQLiteID or RevisionID
      if (Criteria.SQLiteID > 0)
      {
        Result.RemoveAll(t => (t.SQLiteID != Criteria.SQLiteID));
      }
      if (Criteria.RevisionID > 0)
      {
        Result.RemoveAll(t => (t.RevisionID != Criteria.RevisionID));
      }
      if (Criteria.Job.Length > 0)
      {
        Result.RemoveAll(t => (t.Job != Criteria.Job));
      }
      // With default criteria both flags are false, so only current, published revisions survive
      // these two steps.
      if (!Criteria.IncludeSuperceded)
      {
        Result.RemoveAll(t => (!t.IsCurrent));
      }
      if (!Criteria.IncludeUnpublished)
      {
        Result.RemoveAll(t => (!t.IsPublished));
      }
      #endregion

      // Prefetch information needed for the DrawingRevision records, so that we don't have to recollect it multiple times
      // once for each DrawingRevision
      List<CDrawing> Drawings = CDrawing.GetFromStorage();
      List<CDrawingDiscipline> DrawingDisciplines = CDrawingDiscipline.GetFromStorage();
      List<CDrawingSet> DrawingSets = CDrawingSet.GetFromStorage();

      foreach (CDrawingRevision Result_Revision in Result)
      {
        // DefaultIfEmpty supplies a fresh empty object when no row matches, so the next two
        // lookups never read a null Drawing; such a drawing has DisciplineID and SetID 0 and finds
        // only rows whose id is 0.
        Result_Revision.Drawing = Drawings.Where(t => t.DrawingID == Result_Revision.DrawingID).DefaultIfEmpty(new CDrawing()).FirstOrDefault();
        Result_Revision.Discipline = DrawingDisciplines.Where(t => t.DisciplineID == Result_Revision.Drawing.DisciplineID).DefaultIfEmpty(new CDrawingDiscipline()).FirstOrDefault();
        Result_Revision.Set = DrawingSets.Where(t => t.SetID == Result_Revision.Drawing.SetID).DefaultIfEmpty(new CDrawingSet()).FirstOrDefault();
      }

      #region Filter results based on prefetched info
      // This runs after the join because IsActive comes from the set; a revision whose set was not
      // found gets a new CDrawingSet with IsActive false and is removed.
      if (Criteria.ActiveSetsOnly)
      {
        Result.RemoveAll(t => (!t.Set.IsActive));
      }
      #endregion

      return Result;
    }
    // Drawings always gets the complete set for a job from the API, so no other filter parameters are needed
    public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
    {
      // Creates all four tables so that the deletes and inserts below succeed on a fresh database.
      SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
      DatabaseConnection.CreateTable<CDrawingRevision>();
      DatabaseConnection.CreateTable<CDrawing>();
      DatabaseConnection.CreateTable<CDrawingDiscipline>();
      DatabaseConnection.CreateTable<CDrawingSet>();

      // Init return value with false flag
      HttpResponseMessage ResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
      string RequestURL = DrawingsControllerURL + @"GetDrawings";
      List<CDrawingRevision> API_Result = new List<CDrawingRevision>();

      // A job that CJob.IsValidJobNumber rejects returns the preset NotFound response without
      // sending a request.
      if(!CJob.IsValidJobNumber(Job))
      {
        return ResponseMessage;
      }

      try
      {
        CRequestParameters RequestParameters = new CRequestParameters();
        RequestParameters.RequestURL = RequestURL;
        RequestParameters.UriParameterNames = new List<string>() { "Job" };
        RequestParameters.UriParameterValues = new List<string>() { Job };

        // A timeout is applied only when the caller passes one.
        if (TimeoutLimit != null)
        {
          RequestParameters.UseTimeout = true;
          RequestParameters.Timeout = TimeoutLimit.Value;
        }
        CRequests Requests = new CRequests();
        ResponseMessage = await Requests.GetDataFromApi(RequestParameters);
        // A failed status is returned unchanged, and the stored rows are left as they were.
        if (!ResponseMessage.IsSuccessStatusCode)
        {
          return ResponseMessage;
        }
        // Each revision's nested Drawing, Discipline and Set are skipped when the revision is
        // stored, so the loop below collects them for storage in their own tables.
        API_Result = JsonConvert.DeserializeObject<List<CDrawingRevision>>(await ResponseMessage.Content.ReadAsStringAsync());

        // We also need to set LastAPIFetchDate since there's no way for this info to
        // return from the API call and be included here
        List<CDrawing> APIDrawings = new List<CDrawing>();
        List<CDrawingDiscipline> APIDrawingDisciplines = new List<CDrawingDiscipline>();
        List<CDrawingSet> APIDrawingSets = new List<CDrawingSet>();
        // Each revision adds one entry to each list, so a drawing shared by several revisions
        // appears once per revision.
        API_Result.ForEach(delegate(CDrawingRevision t)
        {
          APIDrawings.Add(t.Drawing);
          APIDrawingDisciplines.Add(t.Discipline);
          APIDrawingSets.Add(t.Set);
          t.LastAPIFetchDate = DateTime.Now;
        });

        // Before updating, delete any revisions in app DB for this job since the pull of this job from API refreshes all info
        DatabaseConnection.Table<CDrawingRevision>().Delete(t => t.Job == Job);
        // Together with the revision delete, this clears the job's rows in all four tables before
        // the inserts, so rows the API no longer returns do not remain; other jobs are untouched.
        DatabaseConnection.Table<CDrawing>().Delete(t => t.Job == Job);
        DatabaseConnection.Table<CDrawingDiscipline>().Delete(t => t.Job == Job);
        DatabaseConnection.Table<CDrawingSet>().Delete(t => t.Job == Job);

        // Update the app DB
        DatabaseConnection.InsertOrReplaceAll(API_Result, true);
        DatabaseConnection.InsertOrReplaceAll(APIDrawings, true);
        DatabaseConnection.InsertOrReplaceAll(APIDrawingDisciplines, true);
        DatabaseConnection.InsertOrReplaceAll(APIDrawingSets, true);
      }
      catch (Exception e)
      {
        // Exceptions from the request, the JSON parsing or the database are sent to Raygun and not
        // rethrown; the response last assigned is returned, so a failure after a successful
        // request still reports success.
        RaygunClient.Current.Send(e);
      }

      return ResponseMessage;
    }
    #endregion
  }
}
