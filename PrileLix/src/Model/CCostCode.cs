using System;using System.Collections.Generic;using System.Text.RegularExpressions;
namespace PrileLix.Model{[SQLite.Table("tCostCodes")]public class CCostCode{[SQLite.PrimaryKey,SQLite.AutoIncrement,SQLite.Column("_id")]public int SQLiteID{get;set;}
// The CSI costcode formats are 01-000 or 1-003, so we want to strip all non-alphanumeric values, drop the leading 0 if we have are 01-000, and then add the dash
//Some cost codes for the T5000 are 012-023, so just using "01-000" and "1-003" does not work; need to use regular expressions
public static string FormatCostCode(string Code,bool LeadingZero=false){string Results=Regex.Replace(Code.ToUpper(),"[^0-9A-Z]","");if(Results.StartsWith("0"))Results=Results.Substring(1);
// After stripping and dropping one leading zero, four characters become X-XXX and five become
// XX-XXX; any other length returns an empty string. "012-023" gives "12-023" and "01-000" gives
// "1-000", which becomes "01-000" with LeadingZero.
if(Results.Length==4)Results= Results.Substring(0,1) + "-" + Results.Substring(1,3);
else if(Results.Length==5) Results=Results.Substring(0,2) + "-" + Results.Substring(2,3);
   else return "";
//LeadingZero is usually false; only true if you're building reports and parameters
if(LeadingZero&&Results.Length==5)Results="0"+Results;return Results;}public string ProjectNumber{get;set;}="";public string Job{get;set;}="";public string CostCode{get;set;}="";public string Description{get;set;}="";}}
