/*
 * Wraps sign-in and sign-out against one of two Azure AD tenants using ADAL, and reads the
 * signed-in user's details from the first item in the shared token cache. Login clears every
 * cached user and setting, then acquires a token interactively, while
 * GetAuthenticationResultOfLoggedInUser only refreshes silently and returns null when no valid
 * token is cached. Which tenant and client ID the silent check uses depends on the tenant of the
 * cached token. After each successful acquisition the per-user storage folder name is rebuilt from
 * the token's unique ID plus the favourite company's ID. The two icon properties fill themselves
 * lazily through that same silent check so bound views update once the answer arrives.
 */
using PrileLix.DependencyServices;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;
using Xamarin.Forms;

namespace PrileLix.Utility.Authentication
{
    public class CAuthentication : INotifyPropertyChanged
    {
        //https://www.c-sharpcorner.com/blogs/azure-active-directory-authentication-in-xamarin-forms
        //IMPORTANT NOTE: if you get a 'MSAL Runtime Browser Error: Class not found' error when signing in, 
        //1) go to the third party plugins folder in android studio and delete the 'play-services'  folder. 
        //This folder will have a red X over it indicating a problem
        //2) go to file -> Sync Project with Gradle Files and let the project sync

        public static string VelromexClientID = "MAIN_CLIENT_ID_PLACEHOLDER";
        public static string VelromexTenantID = "MAIN_TENANT_ID_PLACEHOLDER";
        public static string JVClientID = "JV_CLIENT_ID_PLACEHOLDER";
        public static string JVTenantID = "JV_TENANT_ID_PLACEHOLDER";
        public static string ResourceUri = "https://tenant.example/AzureWebAPIs";
        public static string Authority = "https://login.microsoftonline.com/";
        public static Uri ReturnUri = new Uri("http://PrileLix/callback");

        public string LoginIcon
        {
            get
            {
                // An empty backing field means "not yet known": the getter starts a background
                // check and returns the empty string for now. Every read made while the field is
                // still empty starts another check.
                if (loginIcon == "")
                {
                    //Warning - do not use RaisePropertyChanged in a get or set method - will cause binding system to crash on screen exit
                    _ = Task.Run(async () =>
                    {
                        // The check runs on the main thread and sets the property rather than the
                        // field, so the setter raises LoginIcon and the binding re-reads the
                        // value.
                        await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            if (await GetAuthenticationResultOfLoggedInUser(
                                DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                            {
                                LoginIcon = "\uF235";
                            }
                            else
                            {
                                // A signed-in user gets a different glyph on one fixed month and
                                // day; otherwise the signed-in glyph is used.
                                if ((DateTime.Now.Month == 10) && (DateTime.Now.Day == 31)) //Trick or Treat!
                                {
                                    LoginIcon = "\uF6E2";
                                }
                                else
                                {
                                    LoginIcon = "\uF4FC";
                                }
                            }
                        }).ConfigureAwait(false);
                    });
                }

                return loginIcon;
            }
            set
            {
                // The equality test stops a change notification when the value is unchanged.
                if (value != loginIcon)
                {
                    loginIcon = value;
                    RaisePropertyChanged("LoginIcon");
                }
            }
        }
        private string loginIcon { get; set; } = "";

        public string LoginIconColour
        {
            get
            {
                // Same lazy pattern as LoginIcon: Red when the silent token check returns null,
                // White when a user is signed in.
                if (loginIconColour == "")
                {
                    //Warning - do not use RaisePropertyChanged in a get or set method - will cause binding system to crash on screen exit
                    _ = Task.Run(async () =>
                    {
                        await Device.InvokeOnMainThreadAsync(async () =>
                        {
                            if (await GetAuthenticationResultOfLoggedInUser(
                                DependencyService.Get<IAuthenticator>().GetPlatformParameters()) == null)
                            {
                                LoginIconColour = "Red";
                            }
                            else
                            {
                                LoginIconColour = "White";
                            }
                        }).ConfigureAwait(false);
                    });
                }

                return loginIconColour;
            }
            set
            {
                if (value != loginIconColour)
                {
                    loginIconColour = value;
                    RaisePropertyChanged("LoginIconColour");
                }
            }
        }
        private string loginIconColour { get; set; } = "";



        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public void TriggerAllPropertiesChanged()
        {
            try
            {
                // A null property name tells bindings that every property changed; if no handler
                // is attached, the call throws and the empty catch swallows it.
                PropertyChanged(this, new PropertyChangedEventArgs(null));
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Get access token using ADAL.NET library and Acquire Token method.
        /// </summary>
        /// <returns>True if a token is cached</returns>
        public static async Task<bool> Login(IPlatformParameters Parent, bool IsVelromex)                                                                     
        {
            //https://www.telerik.com/blogs/how-to-setup-mobile-authentication-for-xamarin-forms-in-4-steps

            Authority = "https://login.microsoftonline.com/";

            // The cache is cleared first, so the token count checked on return only counts a token
            // acquired by this call.
            ClearUserCache(); //Logout user

            string ClientID = "";
            string AuthenticationContextUrl = Authority;

            if (IsVelromex)
            {
                ClientID = VelromexClientID;
                AuthenticationContextUrl += VelromexTenantID;
            }
            else
            {
                ClientID = JVClientID;
                AuthenticationContextUrl += JVTenantID;
            }

            AuthenticationContext authenticationContext = new AuthenticationContext(AuthenticationContextUrl);
            try
            {
                await authenticationContext.AcquireTokenAsync(ResourceUri, ClientID, ReturnUri, Parent);
                // Runs only if the interactive call did not throw, so the folder name is built
                // from the token just cached.
                Settings.SetRootDirectoryFolderName(GetRootDirectoryFolderNameOfLoggedInUser());
            }
            catch (Exception)
            {
            }

            // A cancelled or failed sign-in throws inside the try and is ignored, so the result
            // rests only on whether the cache now has a token.
            return TokenCache.DefaultShared.Count > 0;
        }

        public static async Task<AuthenticationResult> GetAuthenticationResultOfLoggedInUser(IPlatformParameters Parent)                                                                     
        {
            AuthenticationResult AuthResult = null;

            string ClientID = "";
            string AuthenticationContextUrl = Authority;

            // When the cache is empty or the first item's tenant is not the JV tenant, the
            // Velromex client and tenant are used.
            if (IsCachedTokenJV())
            {
                ClientID = JVClientID;
                AuthenticationContextUrl += JVTenantID;
            }
            else
            {
                ClientID = VelromexClientID;
                AuthenticationContextUrl += VelromexTenantID;
            }

            AuthenticationContext authenticationContext = new AuthenticationContext(AuthenticationContextUrl);
            try
            {
                //does an authenication check - if the user has a valid token, the token is silently returned to be used in future API calls, otherwise an exception is thrown
                AuthResult = await authenticationContext.AcquireTokenSilentAsync(ResourceUri, ClientID);
                // Any exception, including the one thrown when no valid token can be refreshed
                // silently, skips this line and leaves the result null.
                Settings.SetRootDirectoryFolderName(GetRootDirectoryFolderNameOfLoggedInUser());
            }
            catch (Exception)
            {
            }

            return AuthResult;
        }

        public static string GetRootDirectoryFolderNameOfLoggedInUser()
        {
            // Fallback name kept when the cache cannot be read.
            string RootDirectoryFolderName = "Northwind";
            try
            {
                //In uniqueID, the first part is the username, second part is the tenant, and substr(26) is the user id
                IEnumerator<TokenCacheItem> CachedItems = TokenCache.DefaultShared.ReadItems().GetEnumerator();
                CachedItems.MoveNext();
                // Example: a UniqueId of "abc" with no favourite company saved (CompanyID "0")
                // gives "abc0", so each user and company pair gets its own folder.
                RootDirectoryFolderName = CachedItems.Current.UniqueId
                    + CompanySelector.GetFavoriteCompany().CompanyID;
            }
            catch (Exception)
            { }

            return RootDirectoryFolderName;
        }

        public static void ClearUserCache()
        {
            // Clearing the favourite company first means later GetFavoriteCompany calls return the
            // default with CompanyID "0".
            CompanySelector.ClearCache();
            TokenCache.DefaultShared.Clear();
            Settings.SetRootDirectoryFolderName("Northwind");
            Settings.SetSelectedJobNumber(Model.CJob.GetDefaultJob().JobNumber);
            Settings.SetSelectedPunchlistProjects(new System.Collections.Generic.List<Punchlist.CProject>());

            // Drops the cached SQLite connection object after the folder name has been reset.
            CSQLite.ClearSQLiteConnectionObject();
        }

        public static bool IsCachedTokenJV()
        {
            bool IsTokenJV = false;
            try
            {
                IEnumerator<TokenCacheItem> CachedItems = TokenCache.DefaultShared.ReadItems().GetEnumerator();
                CachedItems.MoveNext();
                // Only the first cached item is checked; any exception while reading it leaves the
                // result false.
                IsTokenJV = CachedItems.Current.TenantId == JVTenantID;
            }
            catch (Exception)
            { }

            return IsTokenJV;
        }

        public static string GetLoggedInDisplayInfo()
        {
            string DisplayText = "Not logged in.";
            try
            {
                IEnumerator<TokenCacheItem> CachedItems = TokenCache.DefaultShared.ReadItems().GetEnumerator();
                CachedItems.MoveNext();
                // DisplayableId of the first cached item; the fallback text stays if reading it
                // throws.
                DisplayText = CachedItems.Current.DisplayableId;
            }
            catch (Exception)
            { }

            return DisplayText;
        }

        public static string GetLoggedInFullName()
        {
            string DisplayText = "Not logged in.";
            try
            {
                IEnumerator<TokenCacheItem> CachedItems = TokenCache.DefaultShared.ReadItems().GetEnumerator();
                CachedItems.MoveNext();
                TokenCacheItem CachedItem = CachedItems.Current;
                DisplayText = CachedItem.GivenName + " " + CachedItem.FamilyName;
            }
            catch (Exception)
            {
                DisplayText = "Not logged in.";
            }

            return DisplayText;
        }

        public static string CleanUsername(string Username)
        {
            //trim the domain part, trim spaces, and make it all lower case
            if (Username.Contains("@"))
            {
                // Keeps the part before the first "@", then trims and lowercases: "
                // User.Name@domain" gives "user.name". A null Username throws.
                return Username.Substring(0, Username.IndexOf("@")).Trim().ToLower();
            }
            else
            {
                return Username.Trim().ToLower();
            }
        }
    }
}
