/*
 * Downloads a job's contacts from the address book API, stores them in the local SQLite tContacts
 * table, and derives one tCompanies row for each distinct company on the job. GetFromAPI replaces
 * the job's stored contact and company rows together, so GetFromStorage returns only what the
 * latest completed download saved. Both methods use the connection from
 * CSQLite.GetSQLiteConnectionObject and create a table if it is missing before they touch it.
 */
using PrileLix.Utility;
using Newtonsoft.Json;
using Raygun4Xamarin.Forms;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace PrileLix.Contacts
{
    [Table("tCompanies")]
    public class CCompany
    {
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }
        public int CompanyID { get; set; }
        public string Job { get; set; } = "";
        public string CompanyName { get; set; } = "";

        static string AddressBookControllerURL = Settings.API_URL + "AddressBook/";

        /// <summary>
        /// Gets the job contacts from an API call and updates the SQLite database with the contacts and their companies
        /// </summary>
        public static async Task<HttpResponseMessage> GetFromAPI(string Job)
        {
            // Starts as NotFound, so an empty Job returns a non-success response without making a
            // request.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = AddressBookControllerURL + "GetJobContacts";
            List<CContact> ContactList = new List<CContact>();
            List<CCompany> CompanyList = new List<CCompany>();
            if (Job.Length < 1)
            {
                return ResponseMessage;
            }
            var Requests = new CRequests();
            CRequestParameters pRequestParameters = new CRequestParameters();
            pRequestParameters.RequestURL = RequestURL;
            pRequestParameters.UriParameterNames = new List<string>() { "JobNumber", "Keyword" };
            pRequestParameters.UriParameterValues = new List<string>() { Job, "" };

            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            try
            {
                ResponseMessage = await Requests.GetDataFromApi(pRequestParameters);
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }
                string Contents = await ResponseMessage.Content.ReadAsStringAsync();
                // The body is JSON text whose value is itself a JSON string, so it is decoded
                // twice: first to the inner string, then to the contact list.
                string DeserializeString = JsonConvert.DeserializeObject<string>(Contents);
                ContactList = JsonConvert.DeserializeObject<List<CContact>>(DeserializeString);
                // Distinct compares the anonymous objects on all three values. Several contacts
                // with the same JobNumber, CompanyName and CompanyID give one company, but one
                // CompanyID under two spellings of the name gives two.
                var DistinctCompanyList = ContactList.Select(t => new { t.JobNumber, t.CompanyName, t.CompanyID }).Distinct();
                foreach (var pDistinctCompany in DistinctCompanyList)
                {
                    CompanyList.Add(new CCompany()
                    {
                        Job = Job,
                        CompanyName = pDistinctCompany.CompanyName,
                        CompanyID = pDistinctCompany.CompanyID
                    });
                }

                // CreateTable adds each table if it is missing, so the job-scoped deletes also
                // work on a first run. Deleting before inserting makes each download replace this
                // job's rows rather than add to them.
                DatabaseConnection.CreateTable<CContact>();
                DatabaseConnection.CreateTable<CCompany>();
                DatabaseConnection.Table<CContact>().Delete(t => t.JobNumber == Job);
                DatabaseConnection.Table<CCompany>().Delete(t => t.Job == Job);
                // ToList copies only the list, not its elements, so ForEach stamps Job onto the
                // same objects that InsertAll then stores.
                ContactList.ToList().ForEach(t => { t.JobNumber = Job; });
                CompanyList.ToList().ForEach(t => { t.Job = Job; });
                DatabaseConnection.InsertAll(ContactList, true);
                DatabaseConnection.InsertAll(CompanyList, true);
            }
            catch (Exception pException)
            {
                // Failures in the request, the parsing or the database are reported to Raygun, and
                // the response received so far is still returned.
                RaygunClient.Current.Send(pException);
                // On a unique-constraint failure, both tables are dropped and recreated, which
                // empties them for every job, and then this job's lists are inserted again. These
                // statements sit outside the try, so a second failure reaches the caller.
                if (pException.Message.Contains("UNIQUE"))
                {
                    DatabaseConnection.DropTable<CContact>();
                    DatabaseConnection.DropTable<CCompany>();
                    DatabaseConnection.CreateTable<CContact>();
                    DatabaseConnection.CreateTable<CCompany>();
                    ContactList.ToList().ForEach(t => { t.JobNumber = Job; });
                    CompanyList.ToList().ForEach(t => { t.Job = Job; });
                    DatabaseConnection.InsertAll(ContactList, true);
                    DatabaseConnection.InsertAll(CompanyList, true);
                }
            }
            return ResponseMessage;
        }

        /// <summary>
        /// Returns an empty list when nothing has been saved for Job, because the table is created
        /// first if it is missing.
        /// </summary>
        public static List<CCompany> GetFromStorage(string Job)
        {
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CCompany>();

            List<CCompany> rList = DatabaseConnection.Table<CCompany>().Where(t => t.Job == Job).ToList();
            return rList;
        }
    }
}
