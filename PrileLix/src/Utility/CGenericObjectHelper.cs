/*
 * Counts two objects as equal when Newtonsoft serializes them to identical JSON text, so it
 * compares data rather than references.
 */
using Newtonsoft.Json;

namespace PrileLix.Utility
{
    public static class CGenericObjectHelper
    {
        public static bool AreTwoObjectsEqual( object Object1, object Object2 )
        {
            return JsonConvert.SerializeObject( Object1 ).Equals( JsonConvert.SerializeObject( Object2 ) );
        }
    }
}
