/*
 * Supplies the Xamarin.Forms dependency service with ADAL platform parameters for Android sign-in.
 * They are bound to whichever activity CrossCurrentActivity currently tracks, which
 * MainApplication keeps updated through lifecycle callbacks.
 */
using Android.App;
using Android.OS;
using Android.Webkit;

[assembly: Xamarin.Forms.Dependency(typeof(PrileLix.Droid.Authenticator_Droid))]
namespace PrileLix.Droid
{
    class Authenticator_Droid : PrileLix.DependencyServices.IAuthenticator
    {
        public Microsoft.IdentityModel.Clients.ActiveDirectory.PlatformParameters GetPlatformParameters()
        {
            // PromptBehavior.Always makes every interactive sign-in show the credential prompt,
            // even when a cached token could be reused.
            Microsoft.IdentityModel.Clients.ActiveDirectory.PlatformParameters platformParameters = new Microsoft.IdentityModel.Clients.ActiveDirectory.PlatformParameters(Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity)
            {
                PromptBehavior = Microsoft.IdentityModel.Clients.ActiveDirectory.PromptBehavior.Always
            };

            return platformParameters;
        }
    }
}
