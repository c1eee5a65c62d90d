/*
 * Models an address book contact as a SQLite row in tContacts and fetches contacts from the
 * address book API in three ways. A job's full list is saved locally in place of that job's rows,
 * while keyword searches within a job or across the address book are only returned. Every
 * successful API result goes through SetContactUIBindings, which drops unnamed contacts and fills
 * the display flags and text. GetJobContactList refreshes from the API when the device is online,
 * then always answers from the local table, so offline callers get the last saved list.
 */
using PrileLix.Model;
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
    [Table("tContacts")]
    public class CContact
    {
        /// <summary>
        /// SQLiteID is the local key in column _id and is filled by SQLite on insert; ContactID
        /// holds the server's identifier as an ordinary column.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }
        /// <summary>
        /// SetContactUIBindings and GetRoleText set these seven flags after download and only ever
        /// to true, so a flag that arrives already true stays true.
        /// </summary>
        public bool IsPhoneNumberPopulated { get; set; }
        public bool IsMobilePhonePopulated { get; set; }
        public bool IsRoleTextPopulated { get; set; }
        public bool IsEmailWithPhoneNumber { get; set; }
        public bool IsEmailWithMobileNumber { get; set; }
        public bool IsEmailWithRoleText { get; set; }
        public bool IsEmailWithCompany { get; set; }
        public int ContactID { get; set; }
        public bool Deleted { get; set; }
        public int CompanyID { get; set; }
        public string JobNumber { get; set; } = "00-0000";
        public string FullNameDisplay { get; set; } = "";
        public string ExternalID { get; set; } = "";
        public string FullName { get; set; } = "";
        public string JobTitle { get; set; } = "";
        public string PhoneNumber { get; set; } = "";
        public string FaxNumber { get; set; } = "";
        public string MobileNumber { get; set; } = "";
        public string Email { get; set; } = "";
        public string Comments { get; set; } = "";
        public string ModifiedBy { get; set; } = "";
        public string ModifiedByFullName { get; set; } = "";
        public DateTime ModifiedDate { get; set; } = new DateTime(1900, 1, 1);
        public string CompanyName { get; set; } = "";
        public string CostCode { get; set; } = "";
        public string Notes { get; set; } = "";
        public string RoleText { get; set; } = "";
        public eRole Role { get; set; }
        public bool IsContact { get; set; }
        public eRole ContactRole { get; set; }
        public string FieldName { get; set; } = "Default";
        public bool PrimaryContact { get; set; }

        static string AddressBookControllerURL = Settings.API_URL + "AddressBook/";
        /// <summary>
        /// GetRoleText turns these values into labels; Not_Set (0) and any value outside this list
        /// give empty role text.
        /// </summary>
        public enum eRole
        {
            Not_Set = 0,
            Estimating = 1,
            Project = 2,
            Admin = 3,
            Accounts = 4,
            Logistics = 5
        }

        public static int NumberOfApiCalls = 1;

        /// <summary>
        /// Get a list of Contacts from API and populate Contact table
        /// </summary>
        public static async Task<HttpResponseMessage> GetJobContactListFromApi(string JobNumber)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = AddressBookControllerURL + "GetJobContacts";
            List<CContact> ContactList = new List<CContact>();
            // Returns the NotFound placeholder without a request when JobNumber is empty or equals
            // the job number from CJob.GetDefaultJob().
            if (JobNumber == CJob.GetDefaultJob().JobNumber || JobNumber.Length < 1)
            {
                return ResponseMessage;
            }
            var Requests = new CRequests();
            CRequestParameters pRequestParameters = new CRequestParameters();
            pRequestParameters.RequestURL = RequestURL;
            pRequestParameters.UriParameterNames = new List<string>() { "JobNumber", "Keyword" };
            pRequestParameters.UriParameterValues = new List<string>() { JobNumber, "" };
            try
            {
                ResponseMessage = await Requests.GetDataFromApi(pRequestParameters);
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ResponseMessage;
                }
                string Contents = await ResponseMessage.Content.ReadAsStringAsync();
                string DeserializeString = JsonConvert.DeserializeObject<string>(Contents);
                ContactList = JsonConvert.DeserializeObject<List<CContact>>(DeserializeString);
                // Bindings run before saving, so the stored rows already carry their flags,
                // RoleText and FullNameDisplay.
                ContactList = SetContactUIBindings(ContactList, JobNumber);
                SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
                DatabaseConnection.CreateTable<CContact>();
                // Only this job's rows are removed. If the request or the parsing fails, this line
                // is never reached and the previously saved rows remain.
                DatabaseConnection.Table<CContact>().Delete(t => t.JobNumber == JobNumber);
                ContactList.ForEach(t => { t.JobNumber = JobNumber; });
                DatabaseConnection.InsertAll(ContactList, true);
            }
            catch (Exception pException)
            {
                // Exceptions are reported to Raygun and swallowed, so the caller can receive a
                // success status even when saving failed.
                RaygunClient.Current.Send(pException);
            }
            return ResponseMessage;
        }

        /// <summary>
        /// Searches one job's contacts by keyword through the same GetJobContacts endpoint and
        /// never touches SQLite. A non-success status returns an empty list straight away. An
        /// exception leaves the list empty, and that empty list is still passed through the
        /// bindings and returned, so callers never see the error.
        /// </summary>
        public static async Task<List<CContact>> QueryApiForJobContacts(string JobNumber, string QueryString)
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = AddressBookControllerURL + "GetJobContacts";
            List<CContact> ContactList = new List<CContact>();
            var Requests = new CRequests();
            CRequestParameters pRequestParameters = new CRequestParameters();
            pRequestParameters.RequestURL = RequestURL;
            pRequestParameters.UriParameterNames = new List<string>() { "JobNumber", "Keyword" };
            pRequestParameters.UriParameterValues = new List<string>() { JobNumber, QueryString };

            try
            {
                ResponseMessage = await Requests.GetDataFromApi(pRequestParameters);
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ContactList;
                }
                string Contents = await ResponseMessage.Content.ReadAsStringAsync();
                string DeserializeString = JsonConvert.DeserializeObject<string>(Contents);
                ContactList = JsonConvert.DeserializeObject<List<CContact>>(DeserializeString);
            }
            catch (Exception pException)
            {
                RaygunClient.Current.Send(pException);
            }
            ContactList = SetContactUIBindings(ContactList, JobNumber);
            return ContactList;
        }

        /// <summary>
        /// Searches the wider address book through GetContacts. JobNumber defaults to empty, and
        /// whatever value is passed, including the empty one, is written onto every returned
        /// contact by SetContactUIBindings. Failures end in an empty list, as in
        /// QueryApiForJobContacts.
        /// </summary>
        public static async Task<List<CContact>> QueryApiForContacts(string QueryString, string JobNumber = "")
        {
            HttpResponseMessage ResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
            string RequestURL = AddressBookControllerURL + "GetContacts";
            List<CContact> ContactList = new List<CContact>();
            var Requests = new CRequests();
            CRequestParameters pRequestParameters = new CRequestParameters();
            pRequestParameters.RequestURL = RequestURL;
            pRequestParameters.UriParameterNames = new List<string>() { "JobNumber", "Keyword" };
            pRequestParameters.UriParameterValues = new List<string>() { JobNumber, QueryString };

            try
            {
                ResponseMessage = await Requests.GetDataFromApi(pRequestParameters);
                if (!ResponseMessage.IsSuccessStatusCode)
                {
                    return ContactList;
                }
                string Contents = await ResponseMessage.Content.ReadAsStringAsync();
                string DeserializeString = JsonConvert.DeserializeObject<string>(Contents);
                ContactList = JsonConvert.DeserializeObject<List<CContact>>(DeserializeString);
            }
            catch (Exception pException)
            {
                RaygunClient.Current.Send(pException);
            }
            ContactList = SetContactUIBindings(ContactList, JobNumber);
            return ContactList;
        }

        /// <summary>
        /// The response from GetJobContactListFromApi is ignored and that method catches its own
        /// exceptions, so the local read always runs. Offline, this returns the last saved rows for
        /// the job, or an empty list if none were saved.
        /// </summary>
        public static async Task<List<CContact>> GetJobContactList(string JobNumber)
        {
            if (CDevice.IsDeviceConnectedToInternet())
            {
                await GetJobContactListFromApi(JobNumber);
            }
            SQLiteConnection DatabaseConnection = CSQLite.GetSQLiteConnectionObject();
            DatabaseConnection.CreateTable<CContact>();
            // Loads every stored contact and filters in memory, so the cost grows with the rows of
            // all jobs, not just this one.
            List<CContact> rList = DatabaseConnection.Table<CContact>().ToList();
            List<CContact> ContactList = rList.FindAll(o => o.JobNumber == JobNumber);
            return ContactList;
        }

        /// <summary>
        /// Mutates and returns the same list. RemoveAll drops contacts whose FullName is null,
        /// empty or whitespace, and every remaining contact then gets JobNumber and its display
        /// fields.
        /// </summary>
        private static List<CContact> SetContactUIBindings(List<CContact> ContactList, string JobNumber)
        {
            ContactList.RemoveAll(o => string.IsNullOrWhiteSpace(o.FullName));

            foreach (CContact pContact in ContactList)
            {
                pContact.JobNumber = JobNumber;
                if (pContact.PhoneNumber.Length > 0) { pContact.IsPhoneNumberPopulated = true; }
                if (pContact.MobileNumber.Length > 0) { pContact.IsMobilePhonePopulated = true; }
                pContact.RoleText = pContact.GetRoleText();
                // For a contact with an email, at most one IsEmailWith flag is set here, checked
                // in the order mobile, phone, role text, company. For example, an email with
                // PhoneNumber set and MobileNumber empty sets only IsEmailWithPhoneNumber.
                if (pContact.Email.Length > 0)
                {
                    if (pContact.MobileNumber.Length > 0) { pContact.IsEmailWithMobileNumber = true; }
                    else if (pContact.PhoneNumber.Length > 0) { pContact.IsEmailWithPhoneNumber = true; }
                    else if (pContact.RoleText.Length > 0) { pContact.IsEmailWithRoleText = true; }
                    else { pContact.IsEmailWithCompany = true; }
                }
                // With a job title, FullNameDisplay is the name followed by a comma and a space,
                // so "N" becomes "N, ". The title itself is not appended here.
                if (pContact.JobTitle.Length > 0)
                {
                    pContact.FullNameDisplay = pContact.FullName + ", ";
                }
                else
                {
                    pContact.FullNameDisplay = pContact.FullName;
                }
            }
            return ContactList;
        }

        /// <summary>
        /// Writes RoleText and, for a non-empty label, IsRoleTextPopulated as side effects, then
        /// returns the label. Role 4 (Accounts) gives "Accounts", while Role 0 or an undefined
        /// value gives an empty string. SetContactUIBindings assigns the result to RoleText again,
        /// which leaves the same value.
        /// </summary>
        private string GetRoleText()
        {
            RoleText = "";
            switch (Role)
            {
                case eRole.Accounts:
                    RoleText = "Accounts";
                    break;
                case eRole.Admin:
                    RoleText = "Admin";
                    break;
                case eRole.Estimating:
                    RoleText = "Estimating";
                    break;
                case eRole.Logistics:
                    RoleText = "Logistics";
                    break;
                case eRole.Not_Set:
                    RoleText = "";
                    break;
                case eRole.Project:
                    RoleText = "Project";
                    break;
                default:
                    RoleText = "";
                    break;
            }
            if (RoleText.Length > 0) { IsRoleTextPopulated = true; }
            return RoleText;
        }
    }
}
