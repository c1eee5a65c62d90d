/*
 * Sends authenticated HTTP requests to the web API and turns failures into HttpResponseMessage
 * values instead of exceptions. Each send method first gets the logged-in user's token through
 * CAuthentication and stops early if there is none. It then builds the URL and headers, adds the
 * bearer token and the CompanyID header, and sends with a fresh HttpClient; on iOS it copies the
 * body of an error response into ReasonPhrase. Exceptions thrown while sending are reported to
 * Raygun and mapped by GetResponseMessageFromException, so callers read status codes, and
 * GetContentStreamText then pulls out the body text.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Xamarin.Forms;
using Raygun4Xamarin.Forms;
using PrileLix.Utility;
using PrileLix.DependencyServices;
using PrileLix.Utility.Authentication;

namespace PrileLix.Utility 
{
    /// <summary>
    /// Holds no fields; an instance only groups the send methods.
    /// </summary>
    public class CRequests 
    {
        //Gets a HttpResponseMessage from a Exception (like due to a timeout etc)
        public static HttpResponseMessage GetResponseMessageFromException(Exception ExceptionThrown)
        {
            try
            {
                // Default for exceptions that match no branch: 404 carrying the exception message.
                HttpResponseMessage Response = new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
                // Line breaks are stripped because ReasonPhrase rejects new-line characters and
                // would throw.
                Response.ReasonPhrase = ExceptionThrown.Message.Replace("\n", "").Replace("\r", "");

                // Branch order matters. TimeoutException, TaskCanceledException and
                // UnauthorizedAccessException all derive from SystemException, so they must be
                // tested before the SystemException branch or they would map to 503.
                if (ExceptionThrown is System.TimeoutException)
                {
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout);
                    Response.ReasonPhrase = "Web API Request timed out (past 5 minutes). ";
                }
                else if (ExceptionThrown is System.Threading.Tasks.TaskCanceledException)
                {
                    // HttpClient reports both its own timeout and a cancelled token as
                    // TaskCanceledException, so both cases come out as 408.
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout);
                    Response.ReasonPhrase = "The internal Mobile App process was cancelled. ";
                }
                else if (ExceptionThrown is System.UnauthorizedAccessException)
                {
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized);
                    // The same 401 code that a missing token gives in the GET methods.
                    Response.ReasonPhrase = "Login missing or expired. ";
                }
                else if (ExceptionThrown is System.Net.Http.HttpRequestException) //Xamarin throws this sometimes when the device has no internet connection
                {
                    // Maps to 400 and keeps the exception's own message.
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest);
                    Response.ReasonPhrase = ExceptionThrown.Message.Replace("\n", "").Replace("\r", "");
                }
                else if (ExceptionThrown is System.SystemException) //Web Request Exceptions always inherit from system exception
                {
                    // Catches the remaining SystemException types, such as an IOException, as 503.
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
                    Response.ReasonPhrase = ExceptionThrown.Message.Replace("\n", "").Replace("\r", "");
                }
                else if (ExceptionThrown is System.Net.WebException) //Fallback to WebException since that's probably what it is
                {
                    Response = new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
                    Response.ReasonPhrase = ExceptionThrown.Message.Replace("\n", "").Replace("\r", "");
                }
                return Response;
            }
            catch (Exception e)
            {
			    // Reached when building the response itself fails, for example when the exception
			    // passed in is null.
			    return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound) { ReasonPhrase = "Error parsing details. " };
            }
        }

		/// <summary>
		/// Sends a GET to a URL that is already complete, with no extra headers, no body and no
		/// per-request timeout.
		/// </summary>
		public async Task<HttpResponseMessage> GetDataFromApi( string RequestURL )
		{
			//Authenticate against the API
			var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser( DependencyService.Get<IAuthenticator>().GetPlatformParameters() );

            //If there's no authentication data then don't bother continuing.
            if (authResult == null)
            {
                // Without a token nothing is sent, and the caller gets 401.
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized) { ReasonPhrase = "Missing or Expired Login. " };
            }

            //Continue with authentication data
            HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Get, RequestURL);
            Request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);
            // Every send method adds the CompanyID of the favorite company from CompanySelector.
            Request.Headers.Add("CompanyID", CompanySelector.GetFavoriteCompany().CompanyID);
            // This placeholder is replaced either by the response that was sent back or by the
            // mapped exception.
            HttpResponseMessage ResponseMessage = new HttpResponseMessage();

            try
            {
                using (HttpClient Client = new HttpClient())
                {
                    // The client timeout comes from Settings; a new client is created and disposed
                    // for each request.
                    Client.Timeout = TimeSpan.FromMilliseconds(Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS);
                    // ConfigureAwait(false) lets the rest run off the UI thread, so code after
                    // this point must not touch UI elements.
                    ResponseMessage = await Client.SendAsync(Request).ConfigureAwait(false);
                    // On iOS, the body text of a failed response replaces ReasonPhrase and is read
                    // synchronously through Result.
                    if (!ResponseMessage.IsSuccessStatusCode && Device.RuntimePlatform == Device.iOS)
                    {
                        ResponseMessage.ReasonPhrase = ResponseMessage.Content.ReadAsStringAsync().Result;
                    }
                }
            }
            catch (Exception e)
            {
                // Send failures become a response with a status code and are also reported to
                // Raygun.
                ResponseMessage = GetResponseMessageFromException(e);
                RaygunClient.Current.Send(e);
            }

            // Non-success statuses are returned, not thrown; only the steps before the try can
            // raise exceptions to the caller.
            return ResponseMessage;
        }

		/// <summary>
		/// Sends a GET built from RequestParameters, or a POST when RequestBody is set, and can be
		/// bounded by RequestParameters.Timeout.
		/// </summary>
		public async Task<HttpResponseMessage> GetDataFromApi( CRequestParameters RequestParameters )
		{
			//Authenticate against the API
			var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser( DependencyService.Get<IAuthenticator>().GetPlatformParameters() );

            //If there's no authentication data then don't bother continuing.
            if (authResult == null)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized) { ReasonPhrase = "Missing or Expired Login. " };
            }

			// The query string is appended to RequestParameters.RequestURL itself, so the object
			// keeps the full URL, and a second call with the same object appends the query again.
			// Names id and job with values 5 and A1 add ?id=5&job=A1. Values need at least as many
			// entries as names, or the index throws before the try and the exception reaches the
			// caller.
			if( RequestParameters.UriParameterNames != null && RequestParameters.UriParameterValues != null )
			{
				for( int i = 0; i < RequestParameters.UriParameterNames.Count; i++ )
				{
					if( i == 0 )
					{
						// The first pair starts the query with ?, and later pairs are joined with
						// &.
						RequestParameters.RequestURL += "?";
					}
					else
					{
						RequestParameters.RequestURL += "&";
					}
					RequestParameters.RequestURL += RequestParameters.UriParameterNames[ i ] + "=" + RequestParameters.UriParameterValues[ i ];
				}
			}

            //Continue with authentication data
            HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Get, RequestParameters.RequestURL);
            Request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
			Request.Headers.Add( "CompanyID", CompanySelector.GetFavoriteCompany().CompanyID );

			// Headers pair by index, as the query does. Headers.Add throws for content headers
			// such as Content-Type, and that exception also happens outside the try.
			if( RequestParameters.HeaderNames != null && RequestParameters.HeaderValues != null )
			{
				for( int i = 0; i < RequestParameters.HeaderNames.Count; i++ )
				{
					Request.Headers.Add( RequestParameters.HeaderNames[ i ], RequestParameters.HeaderValues[ i ] );
				}
			}

			// A body turns this into a JSON POST, even though the method is named for GET.
			if( RequestParameters.RequestBody != null )
			{
                Request.Content = new StringContent(JsonConvert.SerializeObject(RequestParameters.RequestBody), Encoding.UTF8, "application/json");
				Request.Method = HttpMethod.Post;
			}

            HttpResponseMessage ResponseMessage = new HttpResponseMessage ();

            try
            {
				using ( HttpClient Client = new HttpClient() )
				{
					Client.Timeout = TimeSpan.FromMilliseconds(Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS);

					// With UseTimeout, the token cancels after RequestParameters.Timeout, which is
					// 5 seconds by default. Whichever of the token and the client timeout runs out
					// first stops the request, and it comes back as a 408.
					if( RequestParameters.UseTimeout )
					{
						var cts = new System.Threading.CancellationTokenSource( RequestParameters.Timeout );
						var token = cts.Token;
						ResponseMessage = await Client.SendAsync(Request, token).ConfigureAwait(false);
					}
					else
					{
						ResponseMessage = await Client.SendAsync(Request).ConfigureAwait(false);
					}

					if( !ResponseMessage.IsSuccessStatusCode && Device.RuntimePlatform == Device.iOS )
					{
						ResponseMessage.ReasonPhrase = ResponseMessage.Content.ReadAsStringAsync().Result;
					}
				}
            }
            catch (System.Exception e)
            {
                ResponseMessage = GetResponseMessageFromException(e);
                RaygunClient.Current.Send(e);
            }

            return ResponseMessage;
        }

		/// <summary>
		/// Sends a POST with the query, headers and optional JSON body from RequestParameters;
		/// UseTimeout and Timeout are not applied here.
		/// </summary>
		public async Task<HttpResponseMessage> PostToApi( CRequestParameters RequestParameters )
		{
			//Authenticate against the API
			var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser( DependencyService.Get<IAuthenticator>().GetPlatformParameters() );
            //If there's no authentication data then don't bother continuing.
            if (authResult == null)
            {
                // Without a token this returns 404 with no reason phrase, unlike the 401 given by
                // the GET methods.
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }

            // Appends to RequestURL in place, as GetDataFromApi does.
            if( RequestParameters.UriParameterNames != null && RequestParameters.UriParameterValues != null )
            {
                for( int i = 0; i < RequestParameters.UriParameterNames.Count; i++ )
                {
                    if( i == 0 )
                    {
                        RequestParameters.RequestURL += "?";
                    }
                    else
                    {
                        RequestParameters.RequestURL += "&";
                    }
                    RequestParameters.RequestURL += RequestParameters.UriParameterNames[ i ] + "=" + RequestParameters.UriParameterValues[ i ];
                }
            }

            //Continue with authentication data
            HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Post, RequestParameters.RequestURL);
            Request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);
			Request.Headers.Add( "CompanyID", CompanySelector.GetFavoriteCompany().CompanyID );

			if( RequestParameters.HeaderNames != null && RequestParameters.HeaderValues != null )
			{
				for( int i = 0; i < RequestParameters.HeaderNames.Count; i++ )
				{
					Request.Headers.Add( RequestParameters.HeaderNames[ i ], RequestParameters.HeaderValues[ i ] );
				}
			}

			// Without a RequestBody, the POST is sent with no content.
			if( RequestParameters.RequestBody != null )
			{
				Request.Content = new StringContent(JsonConvert.SerializeObject(RequestParameters.RequestBody), Encoding.UTF8, "application/json");
				Request.Method = HttpMethod.Post;
			}

			HttpResponseMessage ResponseMessage = new HttpResponseMessage ();

            try
            {
				using ( HttpClient Client = new HttpClient() )
				{
					Client.Timeout = TimeSpan.FromMilliseconds(Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS);

					ResponseMessage = await Client.SendAsync(Request).ConfigureAwait(false);

					if (!ResponseMessage.IsSuccessStatusCode && Device.RuntimePlatform == Device.iOS)
					{
						ResponseMessage.ReasonPhrase = ResponseMessage.Content.ReadAsStringAsync().Result;
					}
				}
            }
            catch (System.Exception e)
            {
                ResponseMessage = GetResponseMessageFromException(e);
                RaygunClient.Current.Send(e);
            }
            return ResponseMessage;
        }

        /// <summary>
        /// Sends a DELETE with the query and headers from RequestParameters; RequestBody and
        /// UseTimeout are not used.
        /// </summary>
        public async Task<HttpResponseMessage> DeleteFromApi( CRequestParameters RequestParameters )
        {
            //Authenticate against the API
            var authResult = await CAuthentication.GetAuthenticationResultOfLoggedInUser( DependencyService.Get<IAuthenticator>().GetPlatformParameters() );
            //If there's no authentication data then don't bother continuing.
            if (authResult == null)
            {
                // Also returns 404 when no token is available.
                return new HttpResponseMessage(System.Net.HttpStatusCode.NotFound);
            }

            // Also changes RequestURL in place.
            if( RequestParameters.UriParameterNames != null && RequestParameters.UriParameterValues != null )
            {
                for( int i = 0; i < RequestParameters.UriParameterNames.Count; i++ )
                {
                    if( i == 0 )
                    {
                        RequestParameters.RequestURL += "?";
                    }
                    else
                    {
                        RequestParameters.RequestURL += "&";
                    }
                    RequestParameters.RequestURL += RequestParameters.UriParameterNames[ i ] + "=" + RequestParameters.UriParameterValues[ i ];
                }
            }

            //Continue with authentication data
            HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Delete, RequestParameters.RequestURL);
            Request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authResult.AccessToken);
			Request.Headers.Add( "CompanyID", CompanySelector.GetFavoriteCompany().CompanyID );

			if( RequestParameters.HeaderNames != null && RequestParameters.HeaderValues != null )
			{
				for( int i = 0; i < RequestParameters.HeaderNames.Count; i++ )
				{
					Request.Headers.Add( RequestParameters.HeaderNames[ i ], RequestParameters.HeaderValues[ i ] );
				}
			}
			
			HttpResponseMessage ResponseMessage = new HttpResponseMessage ();

            try
            {
				using ( HttpClient Client = new HttpClient() )
				{
					Client.Timeout = TimeSpan.FromMilliseconds(Settings.REQUEST_TIMEOUT_DELAY_MILLISECONDS);

					ResponseMessage = await Client.SendAsync(Request).ConfigureAwait(false);

					if( !ResponseMessage.IsSuccessStatusCode && Device.RuntimePlatform == Device.iOS )
					{
						ResponseMessage.ReasonPhrase = ResponseMessage.Content.ReadAsStringAsync().Result;
					}
				}
            }
            catch (System.Exception e)
            {
                ResponseMessage = GetResponseMessageFromException(e);
                RaygunClient.Current.Send(e);
            }
            return ResponseMessage;
        }

		/// <summary>
		/// Reads a response body as text and falls back to ReasonPhrase when reading fails.
		/// </summary>
		public async static Task<string> GetContentStreamText( HttpResponseMessage ResponseMessage )
		{
			string ContentText = "";
            try
            {
                ContentText = await ResponseMessage.Content.ReadAsStringAsync();
			}
			catch
			{
				// A null ResponseMessage fails inside the try and ends here with the fixed text;
				// otherwise a failed read returns the reason phrase, if there is one.
				ContentText = ResponseMessage?.ReasonPhrase ?? "Could not decipher message.";
			}
			return ContentText;
        }
    }
}
