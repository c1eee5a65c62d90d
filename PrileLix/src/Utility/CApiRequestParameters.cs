/*
 * Request parameters plus the HTTP method that CApiRequest dispatches on, which defaults to GET.
 */
using System.Net.Http;

namespace PrileLix.Utility
{
	public class CApiRequestParameters : CRequestParameters
	{
        public HttpMethod RequestMethod = HttpMethod.Get;
	}
}
