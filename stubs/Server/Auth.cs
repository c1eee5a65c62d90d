// Stand-in for the company's web API: who is calling (the bearer token of the sign-in stand-in)
// and which company's records they picked (the CompanyID header).
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PrileLix.Server;

/// <summary>The signed-in user, read from the token. Username is the UPN before "@", lower case
/// (the app's CAuthentication.CleanUsername), the key used for "my" records.</summary>
public sealed record User(string Upn, string Username, string FullName, string Tenant, List<string> Companies);

public static class Auth
{
    /// <summary>Checks "Authorization: Bearer stub.B64(payload).B64(HMACSHA256(key, "stub." + B64(payload)))".</summary>
    public static User ReadUser(HttpContext ctx, Store store, byte[] key)
    {
        string header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            throw new ApiError(401, "Missing or Expired Login");

        string[] parts = header[7..].Trim().Split('.');
        if (parts.Length != 3 || parts[0] != "stub")
            throw new ApiError(401, "Malformed token");

        byte[] expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("stub." + parts[1]));
        byte[] given = FromB64Url(parts[2]);
        if (given == null || !CryptographicOperations.FixedTimeEquals(expected, given))
            throw new ApiError(401, "Invalid token signature");

        JObject payload;
        try { payload = (JObject)J.Parse(Encoding.UTF8.GetString(FromB64Url(parts[1]) ?? Array.Empty<byte>())); }
        catch (Exception) { throw new ApiError(401, "Invalid token payload"); }

        string upn = J.Str(payload, "upn");
        if (upn.Length == 0) throw new ApiError(401, "Token has no upn");
        string username = (upn.Contains('@') ? upn[..upn.IndexOf('@')] : upn).Trim().ToLowerInvariant();
        string fullName = $"{J.Str(payload, "given_name")} {J.Str(payload, "family_name")}".Trim();
        string tenant = J.Str(payload, "tid");
        return new User(upn, username, fullName.Length > 0 ? fullName : username, tenant, store.CompaniesForTenant(tenant));
    }

    /// <summary>The company picked by the CompanyID header ("0", the main company, when absent).</summary>
    public static JObject ReadCompany(HttpContext ctx, Store store, User user)
    {
        string id = ctx.Request.Headers["CompanyID"].ToString().Trim();
        if (id.Length == 0) id = "0";
        if (!user.Companies.Contains(id))
            throw new ApiError(403, $"Company {id} is not available to {user.Upn}");
        return store.Company(id) ?? throw new ApiError(403, $"Unknown company {id}");
    }

    public static string B64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string text)
    {
        string s = text.Replace('-', '+').Replace('_', '/');
        s += new string('=', (4 - s.Length % 4) % 4);
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return null; }
    }
}
