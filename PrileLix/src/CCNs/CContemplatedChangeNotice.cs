/*
 * Declares a class whose only member is an empty status enum.
 */
namespace PrileLix.CCNs
{
    public class CContemplatedChangeNotice
    {
        public enum eStatus
        {
        }
    }
}
