/*
 * Per-platform service that supplies the Active Directory authentication library's
 * PlatformParameters.
 */
namespace PrileLix.DependencyServices
{
    public interface IAuthenticator
    {
        Microsoft.IdentityModel.Clients.ActiveDirectory.PlatformParameters GetPlatformParameters();
    }
}
