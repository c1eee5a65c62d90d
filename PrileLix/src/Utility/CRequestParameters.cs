/*
 * Describes one request for CRequests: the URL, headers, query parameters, an optional JSON body
 * and a timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace PrileLix.Utility
{
	public class CRequestParameters
    {
        public string RequestURL = "";
		/// <summary>
		/// Applied only when UseTimeout is set.
		/// </summary>
		public TimeSpan Timeout = TimeSpan.FromSeconds(5);

		/// <summary>
		/// Each name and value list pairs with its partner by index.
		/// </summary>
		public List<string> HeaderNames = new List<string>();
		public List<string> HeaderValues = new List<string>();

		public List<string> UriParameterNames = new List<string>();
		public List<string> UriParameterValues = new List<string>();

		public object RequestBody;
		public bool UseTimeout;
	}
}
