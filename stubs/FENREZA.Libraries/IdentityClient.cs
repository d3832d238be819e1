/*
 * Replacement for a library that is not available: the client of the identity service.
 */
using FENREZA.Api.Client;
using Microsoft.Extensions.Logging;

namespace FENREZA.ID.Client;

public class UserProfile
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string Email { get; set; }
}

public class IdentityClient : ApiClient
{
    public IdentityClient(HttpClient httpClient, Uri uri, string accessToken, ILoggerFactory loggerFactory)
        : base(httpClient, uri.ToString(), accessToken, loggerFactory.CreateLogger<IdentityClient>())
    {
    }

    /// <summary>
    /// The profile of the user the access token was issued to.
    /// </summary>
    public Task<UserProfile> GetUserProfile() => SendAsync<UserProfile>(HttpMethod.Get, "profile");
}
