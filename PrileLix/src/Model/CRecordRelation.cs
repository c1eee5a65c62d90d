/*
 * Stores parent-child links between records of various types in a local SQLite table, posts
 * locally created links to a web API, fetches links from the API by search criteria, and queries
 * or deletes stored links. Each row has a local auto-increment key and a nullable server ID; rows
 * still lacking a server ID are the ones GetRecordRelationsForSync picks and
 * SaveRecordRelationsToApi deletes after a successful post. Every other method first calls
 * FixPrimaryKeys and then creates the table if absent, so any of them can run first.
 */
using System.Collections.Generic;
using SQLite;
using System.Net.Http;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace PrileLix.Model
{
	[SQLite.Table("tRecordRelations")]
	public class CRecordRelation
	{
		/// <summary>
		/// Nullable so that InsertOrReplace on a new object lets SQLite assign the key.
		/// </summary>
		[SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("_id")] public int? SQLiteID { get; set; }
		/// <summary>
		/// Server-assigned ID. SQLite lets many NULLs share a UNIQUE column but allows only one 0,
		/// so unsynced rows must hold null here.
		/// </summary>
		[SQLite.Unique] public int? ID { get; set; }
		public bool Deleted { get; set; }

		public int ParentRecordID { get; set; }
		public eRecordType ParentRecordType { get; set; }
		public int ChildRecordID { get; set; }
		public eRecordType ChildRecordType { get; set; }

		public int ChildRecordSQLiteID { get; set; }
		public int ParentRecordSQLiteID { get; set; }

		public string Job { get; set; } = "";

		/// <summary>
		/// Not stored in the table; derived from Deleted.
		/// </summary>
		[Ignore] public bool IsVisible { get { return !Deleted; } }

        private static string RecordRelationsControllerURL = Settings.API_URL + "RecordRelations/";

		/// <summary>
		/// Rewrites any stored ID of 0 to null so several unsynced rows do not collide on the
		/// unique index. Errors, such as the table not existing yet on first run, are swallowed
		/// because callers create the table right afterwards.
		/// </summary>
		public static void FixPrimaryKeys(SQLiteConnection DatabaseConnection)
        {
			try
            {
				List<CRecordRelation> NullPrimaryKeysList = DatabaseConnection.Table<CRecordRelation>().Where(t => t.ID == 0).ToList();
				NullPrimaryKeysList.ForEach(t => t.ID = null);
				DatabaseConnection.UpdateAll(NullPrimaryKeysList, true);
			}
			catch
            {

            }
        }

		public static async Task<HttpResponseMessage> SaveRecordRelationsToApi(List<CRecordRelation> ExtraRecords = null)
		{
			string RequestURL = RecordRelationsControllerURL + "SaveRecordRelations";
			HttpResponseMessage ResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);

			SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
			FixPrimaryKeys(DatabaseConnection);

			DatabaseConnection.CreateTable<CRecordRelation>();

			// ExtraRecords are appended after the stored rows and sent in the same post.
			List<CRecordRelation> RecordRelationsToSyncList = GetRecordRelationsForSync();

			if (ExtraRecords != null) { RecordRelationsToSyncList.AddRange(ExtraRecords); }

			// With nothing to send, no request is made and the initial NotFound response is
			// returned.
			if (RecordRelationsToSyncList.Count > 0)
			{
				try
				{
					Utility.CRequestParameters RequestParameters = new Utility.CRequestParameters();

					RequestParameters.RequestURL = RequestURL;
					RequestParameters.RequestBody = RecordRelationsToSyncList;

                    ResponseMessage = await new Utility.CRequests().PostToApi(RequestParameters);
				}
				catch (Exception e)
				{
					Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
				}

				// A post that threw leaves NotFound, so nothing is deleted and the same rows are
				// sent again on the next call.
				if (ResponseMessage.IsSuccessStatusCode)
				{
					// Deletes the sent rows by local key; keys 3 and 7 plus an extra record
					// without a key give "IN ( 3, 7, 0)", and 0 matches no auto-increment row.
					DatabaseConnection.Execute("DELETE FROM tRecordRelations WHERE _id IN ( "
						+ string.Join(", ", RecordRelationsToSyncList.Select(t => t.SQLiteID.GetValueOrDefault())) + ");");
				}
			}

			return ResponseMessage;
		}

		public static List<CRecordRelation> GetRecordRelationsForSync()
		{
			List<CRecordRelation> RecordRelationsToSync = new List<CRecordRelation>();

			SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
			FixPrimaryKeys(DatabaseConnection);

			DatabaseConnection.CreateTable<CRecordRelation>();

			// Picks rows with no server ID whose parent and child IDs are both positive; rows with
			// either ID still 0 wait for a later sync.
			List<CRecordRelation> RecordRelationsToSyncList = DatabaseConnection.Table<CRecordRelation>().ToList().FindAll(o => o.ID.GetValueOrDefault() == 0
				&& o.ParentRecordID > 0 && o.ChildRecordID > 0);

			// Sets 0 only on the in-memory copies sent to the API; the stored rows keep null.
			RecordRelationsToSyncList.ForEach(t => t.ID = 0);

			return RecordRelationsToSyncList;
		}

		public static async Task<List<CRecordRelation>> GetFromAPI(CRecordRelationSearchCriteria Criteria)
		{
			SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
			FixPrimaryKeys(DatabaseConnection);

			DatabaseConnection.CreateTable<CRecordRelation>();

			HttpResponseMessage ResponseMessage = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
			string RequestURL = RecordRelationsControllerURL + "GetRecordRelations";
			List<CRecordRelation> APIRecords = new List<CRecordRelation>();

			try
			{
				Utility.CRequestParameters RequestParameters = new Utility.CRequestParameters();

				RequestParameters.RequestURL = RequestURL;
				// The whole criteria object travels as one JSON string in the SearchCriteria query
				// parameter.
				RequestParameters.UriParameterNames = new List<string> { "SearchCriteria" };
				RequestParameters.UriParameterValues = new List<string> { Newtonsoft.Json.JsonConvert.SerializeObject(Criteria) };

				if (Criteria.TimeoutLimit.HasValue) { RequestParameters.UseTimeout = true; RequestParameters.Timeout = Criteria.TimeoutLimit.Value; }

				ResponseMessage = await new Utility.CRequests().GetDataFromApi(RequestParameters);
				// The fetched records are not written to local storage; a failing status or an
				// exception returns an empty list.
				if (!ResponseMessage.IsSuccessStatusCode) { return APIRecords; } // timeout reached

                APIRecords = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CRecordRelation>>(await ResponseMessage.Content.ReadAsStringAsync());
			}
			catch (Exception e)
			{
				// Log the error
				Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
			}

			return APIRecords;
		}

		public bool SaveRecordRelation()
		{
			bool Results = false;

			try
			{
				SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
				FixPrimaryKeys(DatabaseConnection);

				DatabaseConnection.CreateTable<CRecordRelation>();

				// A null SQLiteID inserts a new row; an existing key or a clashing server ID
				// replaces that row.
				DatabaseConnection.InsertOrReplace(this);
				Results = true;
			}
			catch (Exception)
			{
				Results = false;
			}

			return Results;
		}

		public static List<CRecordRelation> GetFromStorage(CRecordRelationSearchCriteria Criteria)
		{
			List<CRecordRelation> Results = new List<CRecordRelation>();

			try
			{
				SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
				FixPrimaryKeys(DatabaseConnection);

				DatabaseConnection.CreateTable<CRecordRelation>();
				// Every row is loaded and then narrowed in memory; each filter applies only when
				// its field is set (positive, not Not_Set, or non-empty), and set filters combine.
				// Other criteria fields are ignored here.
				Results = DatabaseConnection.Table<CRecordRelation>().ToList();

				if (Criteria.ParentRecordID > 0)
				{
					Results.RemoveAll(t => {return t.ParentRecordID != Criteria.ParentRecordID; });
				}

				if (Criteria.ParentRecordSQLiteID > 0)
				{
					Results.RemoveAll(t => { return t.ParentRecordSQLiteID != Criteria.ParentRecordSQLiteID; });
				}

				if (Criteria.ChildRecordSQLiteID > 0)
				{
					Results.RemoveAll(t => { return t.ChildRecordSQLiteID != Criteria.ChildRecordSQLiteID; });
				}

				if (Criteria.ParentRecordType != eRecordType.Not_Set)
				{
					Results.RemoveAll(t => {return t.ParentRecordType != Criteria.ParentRecordType; });
				}

				if (Criteria.ChildRecordType != eRecordType.Not_Set)
				{
					Results.RemoveAll(t => { return t.ChildRecordType != Criteria.ChildRecordType; });
				}

				if (Criteria.JobNumber.Length > 0)
				{
					Results.RemoveAll(t => { return t.Job != Criteria.JobNumber; });
				}
			}
			catch (Exception)
			{
			}

			// Any exception is swallowed, and whatever Results holds at that point is returned.
			return Results;
		}

		public static bool DeleteAllChildRecordRelations(int ParentID, eRecordType ParentRecordType)
		{
			bool Results = false;

			try
			{
				SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
				FixPrimaryKeys(DatabaseConnection);

				DatabaseConnection.CreateTable<CRecordRelation>();

				// Matches on ParentRecordSQLiteID, the local key, and removes every match; true is
				// returned even when nothing matched.
				List<CRecordRelation> RelationsToDeleteList = DatabaseConnection.Table<CRecordRelation>().ToList()
				.FindAll(o => o.ParentRecordSQLiteID == ParentID & o.ParentRecordType == ParentRecordType);

				if (RelationsToDeleteList.Count > 0)
				{
					DatabaseConnection.Execute("DELETE FROM tRecordRelations WHERE _id IN ( "
						+ string.Join(", ", RelationsToDeleteList.Select(t => t.SQLiteID)) + ");");
				}

				Results = true;
			}
			catch (Exception)
			{
				Results = false;
			}

			return Results;
		}

		public static bool DeleteChildRecordRelation(int ChildID, eRecordType ChildRecordType)
		{
			bool Results = false;

			try
			{
				SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
				FixPrimaryKeys(DatabaseConnection);

				DatabaseConnection.CreateTable<CRecordRelation>();

				// Matches on ChildRecordSQLiteID and removes all matching rows, not just one.
				List<CRecordRelation> RelationsToDeleteList = DatabaseConnection.Table<CRecordRelation>().ToList()
				.FindAll(o => o.ChildRecordSQLiteID == ChildID & o.ChildRecordType == ChildRecordType);

				if (RelationsToDeleteList.Count > 0)
				{
					DatabaseConnection.Execute("DELETE FROM tRecordRelations WHERE _id IN ( "
						+ string.Join(", ", RelationsToDeleteList.Select(t => t.SQLiteID)) + ");");
				}

				Results = true;
			}
			catch (Exception)
			{
				Results = false;
			}

			return Results;
		}

		/// <summary>
		/// Stored as integers; Not_Set is 0 and GetFromStorage treats it as "any type". No member
		/// has the value 9.
		/// </summary>
		public enum eRecordType
		{
			Not_Set = 0, Subcontract = 1, Purchase_Order = 2, Change_Issue = 3, Commitment_Change_Order = 4,
			Change_Order = 5, Submittal_Revision = 6, RFI = 7, Meeting_Minute = 8, Drawing = 10,
			Transmittal = 11, SpecSection = 12, Schedule = 13, Submittal = 14, DailyJobLog = 15,
			FormTemplate = 16, Form = 17, Quality_ITP_Item = 18, Bid_Analysis = 19, Legal_Notice = 20,
			AP_Invoice = 21, Site_Instruction = 22, CCN = 23, Progress_Certificate = 24, Projection_Revision = 25,
			Owner_Required_Document = 26, Prime_Contract = 27, CHANGE_ISSUE_RFQ = 28, Punchlist_Deficiencies = 29,
			Project_Database = 30, Change_Directive = 31, Change_Directive_DEWS = 32, Commitment = 33,
			Cash_Flow = 34
		}
	}

	/// <summary>
	/// GetFromAPI serializes every field, while GetFromStorage reads only ParentRecordID,
	/// ParentRecordSQLiteID, ChildRecordSQLiteID, the two record types and JobNumber.
	/// </summary>
	public class CRecordRelationSearchCriteria
	{
		public int ID;
		public int RecordID;
		public CRecordRelation.eRecordType RecordType;
		public int ParentRecordID;
		public CRecordRelation.eRecordType ParentRecordType;
		public int ChildRecordID;
		public CRecordRelation.eRecordType ChildRecordType;
		public int ParentRecordSQLiteID;
		public int ChildRecordSQLiteID;
		public string JobNumber = "";
		public TimeSpan? TimeoutLimit;

		public List<int> RecordIDList = new List<int>();
		public List<int> ParentRecordIDList = new List<int>();
		public List<int> ParentRecordTypeList = new List<int>();
		public List<int> ChildRecordIDList = new List<int>();
		public List<int> ChildRecordTypeList = new List<int>();
	}
}
