/*
 * Turns raw text into a Uri for a browser, keeping a fixed fallback address if parsing fails.
 */
using System;

namespace PrileLix.Utility
{
	public static class CUri
	{
		public static Uri ParseUriForWebBrowser( string RawUri )
		{
			Uri uri = new Uri("https://google.ca/404");
			try
			{
				if( !RawUri.StartsWith( "http://" ) && !RawUri.StartsWith( "https://" ) )
				{
					uri = new Uri("http://" + RawUri);
				}
				else
				{
					uri = new Uri( RawUri );
				}
			}
			catch( Exception e )
			{

			}
			return uri;
		}
	}
}
