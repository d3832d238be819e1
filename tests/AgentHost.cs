using System.IO.Abstractions.TestingHelpers;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FENREZA.Licensing.Agent.Mapping;
using FENREZA.Licensing.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace FENREZA.Licensing.Agent.Tests;

/// <summary>
/// The agent as Program and Startup join it, with its "licensing" client sent to the stand-in
/// server from stubs/ and its files kept in a mock file system.
/// </summary>
public sealed class AgentHost : IDisposable
{
    public const string StandInLicensingUrl = "https://localhost:5443/licensing";
    public const string AccountUuid = "9a3e5c7b-1f20-4d8e-b6a4-0c2f7e915d38";
    public const string OtherAccountUuid = "2e7f0a94-6b3c-4d15-8f27-c5a1d9e3b608";
    public const string LicenseUuid = "4b8d2f61-7c3a-4e09-a5d1-93e6f0b27c14";

    private readonly WebApplicationFactory<FENREZA.StandIn.Program> _standIn = new();
    private readonly WebApplicationFactory<Program> _agent;

    public AgentHost()
    {
        _agent = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.ConfigureAppConfiguration((_, config) =>
                config.AddInMemoryCollection(new Dictionary<string, string?> { ["origin:url"] = StandInLicensingUrl }));
            builder.ConfigureTestServices(services =>
            {
                services.AddSingleton<System.IO.Abstractions.IFileSystem>(FileSystem);
                services.AddHttpClient("licensing").ConfigurePrimaryHttpMessageHandler(() => _standIn.Server.CreateHandler());
            });
        });
        Client = _agent.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("https://localhost") });
        StandInClient = _standIn.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, BaseAddress = new Uri("https://localhost:5443") });
    }

    public MockFileSystem FileSystem { get; } = new();

    public HttpClient Client { get; }

    public HttpClient StandInClient { get; }

    public IServiceProvider Services => _agent.Services;

    public IConfiguration Configuration => Services.GetRequiredService<IConfiguration>();

    public Controller Controller => Services.GetRequiredService<Controller>();

    /// <summary>
    /// Activation itself needs Windows and the vendor's signature, so the agent is given the
    /// credentials of the stand-in's seeded agent client directly.
    /// </summary>
    public void Activate(string accountUuid = AccountUuid, string agentId = "agent-1") =>
        Controller.Activate(new AgentCredentials
        {
            AccountUuid = accountUuid,
            AccountUserId = "agent-user-1",
            AgentId = agentId,
            ClientId = "agent-client-1",
            ClientSecret = "agent-secret-1",
        });

    /// <summary>
    /// Starts the sign-in with an origin that StateDataProtector knows, as a separate start would,
    /// lets the stand-in sign in its first user, and returns the agent's answer to the callback.
    /// </summary>
    public async Task<HttpResponseMessage> SignInAsync()
    {
        Configuration["origin:url"] = "https://api.licensing-vendor.example/licensing";
        var login = await Client.GetAsync("/login");
        Configuration["origin:url"] = StandInLicensingUrl;
        var authorize = await StandInClient.GetAsync(login.Headers.Location);
        return await Client.GetAsync(authorize.Headers.Location!.PathAndQuery);
    }

    /// <summary>
    /// Maps "alice@corp" to module 1 and domain "corp" to module 2 of the seeded license, which
    /// lists module 3 as well.
    /// </summary>
    public void MapSeededLicense() =>
        Services.GetRequiredService<ILicenseMapper>().SetConfiguration(
        [
            new LicenseMapping
            {
                Uuid = LicenseUuid,
                Modules = [1, 2, 3],
                Users = [new UserMapping { User = "alice@corp", Modules = [1] }],
                Domains = [new DomainMapping { Domain = "corp", Modules = [2] }],
            },
        ]);

    public static object LicenseActivation(int module, string userId = "alice-id") => new
    {
        sensitiveAdUser = new { username = "alice", domain = "corp" },
        licenseActivationRequest = new { modules = new[] { module }, clientInfo = new { userId } },
    };

    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        using var response = await Client.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    public void Dispose()
    {
        _agent.Dispose();
        _standIn.Dispose();
    }
}
