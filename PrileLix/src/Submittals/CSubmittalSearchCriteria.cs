/*
 * Filter values for GetFromStorage; zero or empty leaves that filter off.
 */
namespace PrileLix.Submittals
{
    public class CSubmittalSearchCriteria
    {
        public int SubmittalRevisionID;
        public int SubmittalID;
        public int SQLiteID;

        public string Job = "";
    }
}
