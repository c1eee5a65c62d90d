/*
 * Caches jobs from the web API in a local SQLite table and serves them back, optionally with a
 * "Show All" placeholder first. GetJobListFromAPI replaces the stored rows, ClearJobsFromSQLite
 * removes the table, and GetJobListFromStorage recreates it empty when missing before reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SQLite;

namespace PrileLix.Model
{
	[SQLite.Table("tJobs")]
	public class CJob
	{
		[SQLite.PrimaryKey, SQLite.AutoIncrement, SQLite.Column("_id")] public int SQLiteID { get; set; }
		public int DivisionID { get; set; }
		public string JobNumber { get; set; } = "";
		public string JobName { get; set; } = "";

		public int RFIMaxDaysToRespond { get; set; }

		public static int NumberOfApiCalls = 1; 

		private static string JobControllerURL = Settings.API_URL + "Jobs/";

		/// <summary>
		/// Not stored in the table; a value of 5 reads as "5 working days".
		/// </summary>
		[Ignore] public string RFIMaxDaysToRespondText
		{
			get
			{
				return RFIMaxDaysToRespond.ToString() + " working days";
			}
		}

        public static async Task<System.Net.Http.HttpResponseMessage> GetJobListFromAPI()
        {
            System.Net.Http.HttpResponseMessage ResponseMessage = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.NotFound);

            string RequestURL = JobControllerURL + "GetJobs?Keyword=";

            List<CJob> Results = new List<CJob>();

            try
            {
                ResponseMessage = await new Utility.CRequests().GetDataFromApi(RequestURL);
                if (!ResponseMessage.IsSuccessStatusCode) { return ResponseMessage; }

                // The body is decoded twice because the reply is a JSON string whose text is
                // itself the JSON job array.
                Results = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CJob>>(Newtonsoft.Json.JsonConvert.DeserializeObject<string>(await ResponseMessage.Content.ReadAsStringAsync()));

                SQLite.SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
                // Dropping and recreating the table replaces all cached jobs; InsertAll with true
                // wraps the insert in its own transaction.
                DatabaseConnection.DropTable<CJob>();
                DatabaseConnection.CreateTable<CJob>();
                DatabaseConnection.InsertAll(Results, true);
            }
            catch (Exception e)
            {
                Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);
                // Only a successful reply is overwritten, so failure statuses pass through and an
                // exception before any reply leaves NotFound.
                if (ResponseMessage.IsSuccessStatusCode)
                    ResponseMessage = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
            }

            return ResponseMessage;
        }

        public static void ClearJobsFromSQLite()
        {
            SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CJob>();
            DatabaseConnection.DropTable<CJob>();
        }

        public static List<CJob> GetJobListFromStorage(bool IsDefaultJobIncluded = false)
        {
            var Results = new List<CJob>();

            SQLiteConnection DatabaseConnection = Utility.CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CJob>();
            Results = DatabaseConnection.Table<CJob>().ToList();

            if(IsDefaultJobIncluded)
            {
                // The placeholder has SQLiteID 0 and sits at index 0, ahead of the stored jobs.
                Results.Insert(0, GetDefaultJob());
            }

            return Results;
        }

        public static CJob GetDefaultJob()
        {
            return new CJob { JobName = "Show All", JobNumber = "Show All" }; ;
        }

        public static bool IsValidJobNumber(string Job)
        {
            // The pattern is not anchored, so a match anywhere counts: "X12-AB34" passes, while
            // "12-ab34" fails on its lowercase letters.
            return Regex.IsMatch(Job, @"[0-9]{2}-[A-Z0-9]{4}");
        }
    }
}
