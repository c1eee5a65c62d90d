/*
 * Keeps specification sections in a local SQLite table and refreshes them from the web API.
 * GetFromStorage loads the whole table and filters it in memory by the search criteria. GetFromAPI
 * downloads one job's sections, stamps each with the fetch time, deletes that job's local rows and
 * inserts the downloaded ones. Both methods call CreateTable first so the table exists before any
 * query. The UI binds to the display properties and refreshes them through
 * TriggerAllPropertiesChanged.
 */
using PrileLix.Utility;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace PrileLix.Specifications
{
	[Table("tSpecSections")]
	public class CSpecSection : INotifyPropertyChanged
	{
		[PrimaryKey, AutoIncrement, Column("_id")]
		public int? SQLiteID { get; set; }
		[Unique]
		public int? SectionID { get; set; }
		public string Job { get; set; } = "";
		public bool Deleted { get; set; }
		public string SectionNumber { get; set; } = "";
		public string Description { get; set; } = "";
		public DateTime LastAPIFetchDate { get; set; } = new DateTime(1900, 1, 1);

		[Ignore]
		public CFileAttachment DocumentAttachment { get; set; } = new CFileAttachment();
		#region UI Properties
		[Ignore]
		public bool IsVisible => !Deleted;
		[Ignore]
		public string CollectionViewBackgroundColor { get; set; } = "White";
		[Ignore]
		public string DisplayNameText => $"{SectionNumber}-{Description.Substring(0, Math.Min(Description.Length, 34))}";
		#endregion

		#region Database Access Methods
		/// <summary>
		/// Fetches instances of CSpecSection from local storage
		/// </summary>
		/// <returns>List of CSpecSections which met the passed in criteria</returns>
		public static List<CSpecSection> GetFromStorage(CSpecSectionSearchCriteria Criteria)
		{
			List<CSpecSection> MatchingRecords = new List<CSpecSection>();
			var DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
			DatabaseConnection.CreateTable<CSpecSection>();
			MatchingRecords = DatabaseConnection.Table<CSpecSection>().ToList();

			// Each filter runs only when its criterion is set (above zero or non-empty), and
			// filters combine, so all set criteria must match.
			if(Criteria.SQLiteID > 0)
			{
				MatchingRecords.RemoveAll(t => t.SQLiteID != Criteria.SQLiteID);
			}

			if(Criteria.SectionID > 0)
			{
				MatchingRecords.RemoveAll(t => t.SectionID != Criteria.SectionID);
			}

			if(Criteria.Job.Length > 0)
			{
				MatchingRecords.RemoveAll(t => t.Job != Criteria.Job);
			}

			return MatchingRecords;
		}

		static string SpecificationsControllerURL = $"{Settings.API_URL}Specifications/";

		public static async Task<HttpResponseMessage> GetFromAPI(string Job, TimeSpan? TimeoutLimit = null)
		{
			var DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
			DatabaseConnection.CreateTable<CSpecSection>();
			// This NotFound response is what the caller gets if the request throws before a
			// response is assigned.
			HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
			string URL = $"{SpecificationsControllerURL}GetSpecifications";
			var Records = new List<CSpecSection>();

			try
			{
				CRequestParameters Parameters = new CRequestParameters();
				Parameters.RequestURL = URL;
				Parameters.UriParameterNames = new List<string>() { "Job" };
				Parameters.UriParameterValues = new List<string>() { Job };

				if(TimeoutLimit != null)
				{
					Parameters.UseTimeout = true;
					Parameters.Timeout = TimeoutLimit.Value;
				}

				ResponseMessage = await new CRequests().GetDataFromApi(Parameters);

				if (!ResponseMessage.IsSuccessStatusCode)
					return ResponseMessage;
				else
				{
					//Selected the base object, but convert it to a string
					string StringCollection = await ResponseMessage.Content.ReadAsStringAsync();
					//Convert the entire string, into list of the entities object
					Records = JsonConvert.DeserializeObject<List<CSpecSection>>(StringCollection);
					Records.ForEach(t => {t.LastAPIFetchDate = DateTime.Now;});

					// Deleting the job's rows first drops sections the API no longer returns.
					// Without it, stale sections would stay after a refresh.
					DatabaseConnection.Table<CSpecSection>().Delete(t => t.Job == Job);

					// The true argument runs the inserts in one transaction. Replace resolves
					// conflicts on the primary key or the unique SectionID.
					DatabaseConnection.InsertOrReplaceAll(Records, true);
				}
			}
			catch (Exception ex)
			{
				// Errors are reported and swallowed. If parsing or saving fails after a successful
				// fetch, the caller still gets a success status.
				RaygunClient.Current.Send(ex, null, null);
			}

			return ResponseMessage;
		}
		#endregion

		#region INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		public void TriggerAllPropertiesChanged()
		{
			try {
				// A null property name tells bindings that every property changed. When there are
				// no subscribers, PropertyChanged is null and the empty catch absorbs the
				// exception.
				PropertyChanged(this, new PropertyChangedEventArgs(null));
			}
			catch(Exception) { }
		}
		#endregion
	}

	/// <summary>
	/// A zero or empty field means that field is not used for filtering.
	/// </summary>
	public class CSpecSectionSearchCriteria
	{
		public int SectionID;
		public int SQLiteID;
		public string Job = "";
	}
}
