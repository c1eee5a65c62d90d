/*
 * Sends a request through CRequests, picking the call by HTTP method: GET goes to GetDataFromApi
 * and POST to PostToApi.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace PrileLix.Utility
{
    public class CApiRequest
	{
		public async Task<HttpResponseMessage> SendRequest( CApiRequestParameters RequestParameters )
		{
            if( RequestParameters.RequestMethod == HttpMethod.Get )
            {
                return await new CRequests().GetDataFromApi( RequestParameters );
            }
            if( RequestParameters.RequestMethod == HttpMethod.Post )
            {
                return await new CRequests().PostToApi( RequestParameters );
            }
			// Any other method, such as DELETE, gives a null result instead of a response.
			return null;
		}
	}
}
