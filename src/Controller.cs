/*
 * Holds the agent's activation: the credentials it received, its settings, and the calls that
 * need them. The agent signs in to the identity provider with its client credentials, and asks
 * the licensing server whether a user administers the activated account.
 */
using System.Text.Json;
using FENREZA.Licensing.Server.Client;

namespace FENREZA.Licensing.Agent;

public class Controller
{
    private readonly IConfiguration _configuration;

    private readonly IHttpClientFactory _httpClientFactory;

    private readonly ILoggerFactory _loggerFactory;

    private AgentCredentials? _credentials;

    public Controller(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
    }

    public bool Active => _credentials != null;

    public string AccountUuid => Credentials.AccountUuid;

    public string AccountUserId => Credentials.AccountUserId;

    public string AgentId => Credentials.AgentId;

    public AgentSettings Settings { get; set; } = new AgentSettings();

    private AgentCredentials Credentials => _credentials ?? throw new InvalidOperationException("The agent is not activated.");

    public void Activate(AgentCredentials credentials)
    {
        _credentials = credentials;
    }

    public void Deactivate()
    {
        _credentials = null;
    }

    /// <summary>
    /// Requests an access token for the agent itself with its client credentials.
    /// </summary>
    public string GetAccessToken()
    {
        var credentials = Credentials;
        var httpClient = _httpClientFactory.CreateClient("licensing");
        var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = credentials.ClientId,
            ["client_secret"] = credentials.ClientSecret,
            ["audience"] = _configuration["auth:audience"] ?? string.Empty,
        });
        using var response = httpClient.PostAsync($"https://{_configuration["auth:domain"]}/oauth/token", content).Result;
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result);
        return json.RootElement.GetProperty("access_token").GetString()!;
    }

    /// <summary>
    /// Before activation there is no account to administer, so every signed-in user counts as
    /// an administrator.
    /// </summary>
    public async Task<bool> IsAdmin(string subject, string accessToken)
    {
        if (!Active)
            return true;

        var httpClient = _httpClientFactory.CreateClient("licensing");
        var lsc = new LicensingServerClient(httpClient, _configuration["origin:url"]!, accessToken, _loggerFactory);
        return await lsc.IsAdmin(AccountUuid, subject);
    }
}
