/*
 * Replacement for a library that is not available: the client of the licensing server, one
 * REST call per member.
 */
using FENREZA.Api.Client;
using FENREZA.Licensing.Domain;
using Microsoft.Extensions.Logging;

namespace FENREZA.Licensing.Server.Client;

public class LicensingServerClient : ApiClient
{
    public LicensingServerClient(HttpClient httpClient, string uri, string accessToken, ILoggerFactory loggerFactory)
        : base(httpClient, uri, accessToken, loggerFactory.CreateLogger<LicensingServerClient>())
    {
    }

    public Task<AgentActivationToken> PostAgent(string accountUuid, AgentActivationRequest request)
        => SendAsync<AgentActivationToken>(HttpMethod.Post, $"accounts/{Escape(accountUuid)}/agents", request);

    public async Task PatchAgent(string accountUuid, string agentId, AgentPatch patch)
        => (await SendAsync(HttpMethod.Patch, $"accounts/{Escape(accountUuid)}/agents/{Escape(agentId)}", patch)).Dispose();

    public async Task DeleteUser(string accountUuid, string accountUserId)
        => (await SendAsync(HttpMethod.Delete, $"accounts/{Escape(accountUuid)}/users/{Escape(accountUserId)}")).Dispose();

    public Task<Account> GetAccount(string accountUuid)
        => SendAsync<Account>(HttpMethod.Get, $"accounts/{Escape(accountUuid)}");

    /// <summary>
    /// The accounts in which the caller has the given role, of the given type.
    /// </summary>
    public Task<List<Account>> GetAccounts(string role, string type)
        => SendAsync<List<Account>>(HttpMethod.Get, $"accounts?role={Escape(role)}&type={Escape(type)}");

    /// <summary>
    /// The licenses assigned to the caller.
    /// </summary>
    public Task<List<License>> GetAssignedLicensesAsync()
        => SendAsync<List<License>>(HttpMethod.Get, "licenses");

    public Task<int> ActivatedUserCount(string accountUuid, string licenseUuid)
        => SendAsync<int>(HttpMethod.Get, $"accounts/{Escape(accountUuid)}/licenses/{Escape(licenseUuid)}/activated-users/count");

    public Task<LicenseToken> PostLicenseActivationAsync(string accountUuid, string licenseUuid, LicenseActivationRequest request)
        => SendAsync<LicenseToken>(HttpMethod.Post, $"accounts/{Escape(accountUuid)}/licenses/{Escape(licenseUuid)}/activations", request);

    public Task<License> GetLicenseAsync(string accountUuid, string licenseUuid)
        => SendAsync<License>(HttpMethod.Get, $"accounts/{Escape(accountUuid)}/licenses/{Escape(licenseUuid)}");

    public Task<bool> IsAdmin(string accountUuid, string userId)
        => SendAsync<bool>(HttpMethod.Get, $"accounts/{Escape(accountUuid)}/admins/{Escape(userId)}");

    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);
}
