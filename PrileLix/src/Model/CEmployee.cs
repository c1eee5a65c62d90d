/*
 * Mirrors employee records from the web API into a local SQLite table and reads them back with
 * optional filtering. GetFromAPI downloads the full list and replaces the stored rows, while
 * GetFromStorage loads every stored row and narrows the list in memory using a
 * CEmployeeSearchCriteria. Both get their connection from the CSQLite helper and create the table
 * if it is missing, so either can run first.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Threading.Tasks;using System.Net.Http;using System.ComponentModel;
namespace PrileLix.Model{[SQLite.Table("tEmployees")]public class CEmployee{[SQLite.PrimaryKey,SQLite.AutoIncrement,SQLite.Column("_id")]public int SQLiteID{get;set;}
public static int NumberOfApiCalls = 1;
/// <summary>
/// Built once from Settings.API_URL when the type is first used; GetFromAPI appends "GetEmployees".
/// The unique index on HREmpNo makes a download that repeats an employee number fail to insert.
/// </summary>
private static string EmployeesControllerURL=Settings.API_URL+"Employees/";[SQLite.Unique]public string HREmpNo{get;set;}public eHRStatus HRStatus{get;set;}public string FirstName{get;set;}=""
	;public string LastName{get;set;}=""
	;public string Nickname{get;set;}=""
	;public string JobTitle{get;set;}=""
	;public string Company{get;set;}=""
	;public string Division{get;set;}=""
	;public string Department{get;set;}=""
	;public string Location{get;set;}=""
	;public string Email{get;set;}=""
	;public string BusinessPhone{get;set;}=""
	;public string MobilePhone{get;set;}=""
	;public eDefaultPhone DefaultPhone{get;set;}=eDefaultPhone.Office_Phone;public string FullName{get{if(UseNicknameAsFirstname){return Nickname+" "+LastName;}return FirstName+" "+LastName;}}
	public bool UseNicknameAsFirstname{get;set;}public bool DisableNotifications{get;set;}public string ManagerCompany{get;set;}=""
	;public string ManagerEmpNo{get;set;}=""
	;public string SupervisorEmpNo{get;set;}=""
	;public string Domain{get;set;}=""
	;public string Username{get;set;}=""
	;public string HRDivisionCode{get;set;}=""
	;public eSalaryHourly SalaryHourly{get;set;}=eSalaryHourly.SALARY;public eAuthorityScope AuthorityScope{get;set;}=eAuthorityScope.PROJECT;public string WorkProvince="";
/// <summary>
/// Passing null as the property name tells bound listeners that every property may have changed.
/// </summary>
public event PropertyChangedEventHandler PropertyChanged;public void TriggerAllPropertiesChanged(){try{PropertyChanged(this,new PropertyChangedEventArgs(null));
// This event is null first and will throw an error unless this check is in place
}catch(Exception){
}}public static List<CEmployee>GetFromStorage(CEmployeeSearchCriteria Criteria=null){List<CEmployee>Results=new List<CEmployee>();if(Criteria==null)Criteria=new CEmployeeSearchCriteria();SQLite.SQLiteConnection DatabaseConnection=Utility.CSQLite.GetSQLiteConnectionObject();DatabaseConnection.CreateTable<CEmployee>(SQLite.CreateFlags.None);Results=DatabaseConnection.Table<CEmployee>().ToList();if(Criteria.SQLiteID>0)Results.RemoveAll(t=>{return t.SQLiteID!=Criteria.SQLiteID;});
// The GetFromStorage filters combine, so SQLiteID 5 with HREmpNo "123" keeps only a row matching
// both; an empty HREmpNo skips that filter.
if(Criteria.HREmpNo.Length>0)Results.RemoveAll(t=>{return t.HREmpNo!=Criteria.HREmpNo;});return Results;}public static async Task<HttpResponseMessage>GetFromAPI(TimeSpan?TimeoutLimit=null){
// Returns NotFound if the request throws before any reply, the server's own response when its
// status is not success, and InternalServerError when parsing or saving fails after a successful
// reply. Drop, create and insert run in one transaction, so a failed insert rolls back and the
// previous rows stay; InsertAll is told not to open its own transaction because one is already
// active.
SQLite.SQLiteConnection DatabaseConnection=Utility.CSQLite.GetSQLiteConnectionObject();HttpResponseMessage ResponseMessage=new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);string RequestURL=EmployeesControllerURL+"GetEmployees";List<CEmployee>Results=new List<CEmployee>();try{Utility.CRequestParameters RequestParameters=new Utility.CRequestParameters();RequestParameters.RequestURL=RequestURL;if(TimeoutLimit.HasValue){RequestParameters.UseTimeout=true;RequestParameters.Timeout=TimeoutLimit.Value;}ResponseMessage=await new Utility.CRequests().GetDataFromApi(RequestParameters);if(!ResponseMessage.IsSuccessStatusCode)return ResponseMessage;
// timeout reached
Results=Newtonsoft.Json.JsonConvert.DeserializeObject<List<CEmployee>>(await ResponseMessage.Content.ReadAsStringAsync());DatabaseConnection.RunInTransaction(()=>{DatabaseConnection.DropTable<CEmployee>();DatabaseConnection.CreateTable<CEmployee>(SQLite.CreateFlags.None);DatabaseConnection.InsertAll(Results,false);});}catch(Exception e){
// Log the error
Raygun4Xamarin.Forms.RaygunClient.Current.Send(e);if(ResponseMessage.IsSuccessStatusCode)ResponseMessage=new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);}return ResponseMessage;}
public enum eAuthorityScope{PROJECT=1,DIVISION=2,COMPANY=3}
public enum eDefaultPhone{Office_Phone=1,Work_Mobile=2}
public enum eEmployeeSelfServiceStatus{Not_Set=0,Deactivated=5,Invited=10,Active=20}
/// <summary>
/// ACTIVE is 0, so an employee whose HRStatus was never set reads as ACTIVE.
/// </summary>
public enum eHRStatus{ACTIVE=0,TERMINATED=1,ON_LEAVE=2}
/// <summary>
/// A zero SQLiteID and an empty HREmpNo mean "no filter" in GetFromStorage.
/// </summary>
public enum eSalaryHourly{SALARY=1,HOURLY=2}}public class CEmployeeSearchCriteria{public int SQLiteID;public string HREmpNo="";}}
