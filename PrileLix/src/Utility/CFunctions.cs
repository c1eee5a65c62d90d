/*
 * Turns enum member names into text for display.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Xamarin.Forms;
using Raygun4Xamarin.Forms;
using PrileLix.Utility;
using PrileLix.DependencyServices;

namespace PrileLix.Utility 
{
    public class CFunctions
    {
        public static string ConvertEnumToFriendlyText(string Input)
        {
            // The _S_ and _M_ markers are replaced before plain underscores, or their underscores
            // would become spaces first. Lower-casing first matters because ToTitleCase keeps
            // all-caps words as they are, so NOT_SET gives "Not Set".
            Input = Input.Replace("_S_", "/").Replace("_M_", "-").Replace("_", " ");
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Input.ToLower());
        }
    }
}
