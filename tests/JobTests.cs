using System.Net;
using System.Text.Json;
using FENREZA.Licensing.Agent.Activation;
using Microsoft.Extensions.DependencyInjection;

namespace FENREZA.Licensing.Agent.Tests;

/// <summary>
/// One test per job of the agent, through the service as Program and Startup join it.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test and disposes it afterwards, so each test gets its
    /// own hosts, mock file system, cookies and activation state.
    /// </summary>
    private readonly AgentHost _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Reads error.code from the envelope; GetProperty throws if the body has no error object,
    /// which also fails the test.
    /// </summary>
    private static int ErrorCode(JsonElement body) => body.GetProperty("error").GetProperty("code").GetInt32();

    [Fact]
    public async Task Ping()
    {
        var (status, body) = await _host.SendAsync(HttpMethod.Get, "/ping");

        Assert.Equal(HttpStatusCode.OK, status);
        // The envelope repeats the HTTP status in its own httpStatus field.
        Assert.Equal(200, body.GetProperty("httpStatus").GetInt32());
    }

    [Fact]
    public async Task LoginRedirectsToTheProvider()
    {
        // As in AgentHost.SignInAsync, /login is started with the vendor origin. The value is not
        // restored because the host is discarded after the test.
        _host.Configuration["origin:url"] = "https://api.licensing-vendor.example/licensing";

        var response = await _host.Client.GetAsync("/login");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var location = response.Headers.Location!;
        Assert.Equal("https://localhost:5443/authorize", location.GetLeftPart(UriPartial.Path));
        var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(location.Query);
        Assert.Equal("http://localhost:5000/callback", query["redirect_uri"]);
        Assert.Equal("licensing-agent", query["client_id"]);
        // The state value can differ from run to run, so the test only checks that it is present.
        Assert.False(string.IsNullOrEmpty(query["state"]));
    }

    [Fact]
    public async Task CallbackSignsInAndReturnsToAdmin()
    {
        var callback = await _host.SignInAsync();

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        // The Location header here is the relative "/admin", so OriginalString is used to read it
        // as sent.
        Assert.Equal("/admin", callback.Headers.Location!.OriginalString);
        // StartsWith also matches the chunked cookie names that cookie authentication uses when a
        // ticket is too large for one cookie.
        Assert.Contains(callback.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Cookies", StringComparison.Ordinal));
    }

    [Fact]
    public async Task LogoutSendsToTheProviderAndEndsTheSession()
    {
        await _host.SignInAsync();
        _host.Configuration["origin:url"] = "https://api.vendor.example/licensing";

        var logout = await _host.Client.GetAsync("/logout");

        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        var location = logout.Headers.Location!.ToString();
        // returnTo sends the provider back to the agent's /login with a uri parameter after it
        // ends its own session.
        Assert.StartsWith("https://localhost:5443/v2/logout?client_id=licensing-agent&returnTo=http://localhost:5000/login?uri=", location);
        var provider = await _host.StandInClient.GetAsync(location);
        Assert.StartsWith("http://localhost:5000/login?uri=", provider.Headers.Location!.ToString());
        // The client still sends whatever cookies it holds. A redirect back to /login therefore
        // shows that logout removed the session cookie.
        var admin = await _host.Client.GetAsync("/admin");
        Assert.StartsWith("/login", admin.Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task AdminFolderNeedsSignIn()
    {
        var anonymous = await _host.Client.GetAsync("/admin");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        // AbsolutePath works only on an absolute Uri, so this redirect's Location is absolute,
        // unlike the callback's "/admin".
        Assert.Equal("/login", anonymous.Headers.Location!.AbsolutePath);

        await _host.SignInAsync();
        var page = await _host.Client.GetAsync("/admin/licenses");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // After sign-in, a page below the protected folder is served instead of being redirected.
        Assert.Contains("Licensing Agent", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Activate()
    {
        await _host.SignInAsync();

        // Without a name the request is refused before any key exchange, with HTTP 400 and error
        // code 25.
        var (missing, missingBody) = await _host.SendAsync(HttpMethod.Post, "/admin/api/activate", new { accountUuid = AgentHost.AccountUuid });
        Assert.Equal(HttpStatusCode.BadRequest, missing);
        Assert.Equal(25, ErrorCode(missingBody));

        var (status, body) = await _host.SendAsync(HttpMethod.Post, "/admin/api/activate", new { accountUuid = AgentHost.AccountUuid, name = "Front desk" });

        // The key exchange needs Windows; there the stand-in's token is refused by the validator.
        Assert.Equal(OperatingSystem.IsWindows() ? HttpStatusCode.UnprocessableEntity : HttpStatusCode.InternalServerError, status);
        // In both cases the envelope's error code equals the HTTP status.
        Assert.Equal(OperatingSystem.IsWindows() ? 422 : 500, ErrorCode(body));
        // A failed activation leaves the Controller inactive.
        Assert.False(_host.Controller.Active);
    }

    [Fact]
    public async Task Deactivate()
    {
        await _host.SignInAsync();
        // Activate sets credentials directly, so deactivate has an active agent to end.
        _host.Activate();

        var (status, _) = await _host.SendAsync(HttpMethod.Post, "/admin/api/deactivate");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False(_host.Controller.Active);

        // A second deactivate finds no active agent and gives 422 with code 23 instead of
        // succeeding again.
        var (again, body) = await _host.SendAsync(HttpMethod.Post, "/admin/api/deactivate");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, again);
        Assert.Equal(23, ErrorCode(body));
    }

    [Fact]
    public async Task SettingsRenamePatchesTheAgent()
    {
        await _host.SignInAsync();
        _host.Activate();

        var (put, _) = await _host.SendAsync(HttpMethod.Put, "/admin/api/configuration/settings", new { name = "Front desk" });
        Assert.Equal(HttpStatusCode.OK, put);
        var (_, settings) = await _host.SendAsync(HttpMethod.Get, "/admin/api/configuration/settings");
        Assert.Equal("Front desk", settings.GetProperty("data").GetProperty("name").GetString());

        // With an agent the server does not know, only a rename reaches the server and fails.
        _host.Activate(agentId: "unknown-agent");
        // The name is unchanged, so the request succeeds even though the server does not know this
        // agent.
        var (same, _) = await _host.SendAsync(HttpMethod.Put, "/admin/api/configuration/settings", new { name = "Front desk" });
        Assert.Equal(HttpStatusCode.OK, same);
        var (rename, body) = await _host.SendAsync(HttpMethod.Put, "/admin/api/configuration/settings", new { name = "Back office" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, rename);
        Assert.Equal(1004, ErrorCode(body));
        // After the failed rename the stored name is still the previous one.
        Assert.Equal("Front desk", _host.Controller.Settings.Name);
    }

    [Fact]
    public async Task LicenseMappingIsSavedToTheMappingFile()
    {
        await _host.SignInAsync();

        // PUT replaces the whole mapping list with L1; the POST below adds L2 to it.
        var (put, _) = await _host.SendAsync(HttpMethod.Put, "/admin/api/configuration/license-mapping",
            new[] { new { uuid = "L1", modules = new[] { 1 }, users = new[] { new { user = "alice@corp", modules = new[] { 1 } } }, domains = Array.Empty<object>() } });
        var (post, _) = await _host.SendAsync(HttpMethod.Post, "/admin/api/configuration/license-mapping",
            new { uuid = "L2", modules = new[] { 2 }, users = Array.Empty<object>(), domains = new[] { new { domain = "corp", modules = new[] { 2 } } } });
        var (get, body) = await _host.SendAsync(HttpMethod.Get, "/admin/api/configuration/license-mapping");

        Assert.Equal(HttpStatusCode.OK, put);
        Assert.Equal(HttpStatusCode.OK, post);
        Assert.Equal(HttpStatusCode.OK, get);
        // The order L1, L2 shows that the POSTed mapping comes after the one set by PUT.
        Assert.Equal(["L1", "L2"], body.GetProperty("data").EnumerateArray().Select(m => m.GetProperty("uuid").GetString()));
        // Single requires exactly one matching file in the mock file system. Path.Combine uses the
        // platform's separator, so the match works on Windows and Unix alike.
        var file = _host.FileSystem.AllFiles.Single(f => f.EndsWith(Path.Combine("6f1c2a3e-8d4b-4e57-9a0c-2b7d5e9f1a24", "licenseMapping.json"), StringComparison.Ordinal));
        var saved = _host.FileSystem.File.ReadAllText(file);
        // The saved file holds both the PUT mapping (alice@corp) and the POSTed one (L2).
        Assert.Contains("alice@corp", saved);
        Assert.Contains("L2", saved);
    }

    [Fact]
    public async Task UserInfo()
    {
        await _host.SignInAsync();

        var (status, body) = await _host.SendAsync(HttpMethod.Get, "/admin/api/userinfo");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("ada@example.test", body.GetProperty("data").GetProperty("email").GetString());
    }

    [Fact]
    public async Task Status()
    {
        await _host.SignInAsync();
        var (_, inactive) = await _host.SendAsync(HttpMethod.Get, "/admin/api/status");
        // Before Activate, status still answers but reports activated as false.
        Assert.False(inactive.GetProperty("data").GetProperty("activated").GetBoolean());

        _host.Activate();
        var (status, active) = await _host.SendAsync(HttpMethod.Get, "/admin/api/status");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(active.GetProperty("data").GetProperty("activated").GetBoolean());
        Assert.Equal("Example Team", active.GetProperty("data").GetProperty("account").GetProperty("name").GetString());
    }

    [Fact]
    public async Task AccountsAreThoseTheUserAdministers()
    {
        await _host.SignInAsync();

        var (status, body) = await _host.SendAsync(HttpMethod.Get, "/admin/api/accounts");

        Assert.Equal(HttpStatusCode.OK, status);
        // Only AccountUuid is listed; OtherAccountUuid is not an account that this user
        // administers.
        Assert.Equal([AgentHost.AccountUuid], body.GetProperty("data").EnumerateArray().Select(a => a.GetProperty("uuid").GetString()));
    }

    [Fact]
    public async Task LicensesAssignedToTheAgent()
    {
        await _host.SignInAsync();
        _host.Activate();

        var (status, body) = await _host.SendAsync(HttpMethod.Get, "/admin/api/licenses");

        Assert.Equal(HttpStatusCode.OK, status);
        // The list comes from the licensing server for the agent set by Activate, and holds only
        // the seeded license.
        Assert.Equal([AgentHost.LicenseUuid], body.GetProperty("data").EnumerateArray().Select(l => l.GetProperty("uuid").GetString()));
    }

    [Fact]
    public async Task ActivatedUserCountFollowsLicenseActivations()
    {
        await _host.SignInAsync();
        _host.Activate();
        _host.MapSeededLicense();
        var path = $"/admin/api/{AgentHost.LicenseUuid}/activated-user-count";

        var (_, before) = await _host.SendAsync(HttpMethod.Get, path);
        // alice@corp is mapped to module 1, so this activation is accepted and recorded. The count
        // goes from 0 to 1.
        await _host.SendAsync(HttpMethod.Post, $"/licensing/licenses/{AgentHost.LicenseUuid}/activate", AgentHost.LicenseActivation(1));
        var (status, after) = await _host.SendAsync(HttpMethod.Get, path);

        Assert.Equal(0, before.GetProperty("data").GetInt32());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(1, after.GetProperty("data").GetInt32());
    }

    [Fact]
    public async Task ActivatedUsersOfALicense()
    {
        await _host.SignInAsync();
        _host.Activate();
        _host.MapSeededLicense();
        await _host.SendAsync(HttpMethod.Post, $"/licensing/licenses/{AgentHost.LicenseUuid}/activate", AgentHost.LicenseActivation(1));

        // The license uuid is sent in upper case and still matches the recorded activation, so the
        // lookup ignores case.
        var (status, body) = await _host.SendAsync(HttpMethod.Get, $"/admin/api/activated-user?licenseUuid={AgentHost.LicenseUuid.ToUpperInvariant()}");
        var (_, other) = await _host.SendAsync(HttpMethod.Get, "/admin/api/activated-user?licenseUuid=other");

        Assert.Equal(HttpStatusCode.OK, status);
        var user = Assert.Single(body.GetProperty("data").EnumerateArray());
        Assert.Equal("alice-id", user.GetProperty("userId").GetString());
        // The username comes back as "****", the masked form that RuleTests shows for recordings
        // made with EnableLogPII off.
        Assert.Equal("****", user.GetProperty("username").GetString());
        // An unknown license uuid gives an empty list, not an error.
        Assert.Empty(other.GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task ModulesRequest()
    {
        // Neither sign-in nor activation is needed, because module requests are answered from the
        // mapping alone.
        _host.MapSeededLicense();

        var (status, body) = await _host.SendAsync(HttpMethod.Post, "/licensing/modules/request", new { username = "Alice", domain = "CORP" });
        var (_, noDomain) = await _host.SendAsync(HttpMethod.Post, "/licensing/modules/request", new { username = "alice" });

        Assert.Equal(HttpStatusCode.OK, status);
        // "Alice"/"CORP" matches user alice@corp (module 1) and domain corp (module 2), ignoring
        // case. Order() is used because the test does not rely on the order of the result.
        Assert.Equal([1, 2], body.GetProperty("data").EnumerateArray().Select(m => m.GetProperty("moduleId").GetInt32()).Order());
        // Without a domain neither the user entry alice@corp nor the domain entry matches, so no
        // modules are returned.
        Assert.Empty(noDomain.GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task LicenseActivation()
    {
        _host.Activate();
        _host.MapSeededLicense();
        var path = $"/licensing/licenses/{AgentHost.LicenseUuid}/activate";

        // Module 3 belongs to the license but is mapped to no user or domain, so the request gets
        // 403 with code 3084.
        var (refused, refusedBody) = await _host.SendAsync(HttpMethod.Post, path, AgentHost.LicenseActivation(3));
        // Module 2 reaches alice through domain corp, so this activation is accepted.
        var (status, body) = await _host.SendAsync(HttpMethod.Post, path, AgentHost.LicenseActivation(2));

        Assert.Equal(HttpStatusCode.Forbidden, refused);
        Assert.Equal(3084, ErrorCode(refusedBody));
        Assert.Equal(HttpStatusCode.OK, status);
        var token = body.GetProperty("data");
        Assert.Equal(AgentHost.LicenseUuid, token.GetProperty("uuid").GetString());
        Assert.True(token.GetProperty("tokenExpireDate").GetDateTime() > token.GetProperty("tokenStartDate").GetDateTime());
        // Single shows that only the accepted activation was recorded, not the refused one.
        var recorded = Assert.Single(_host.Services.GetRequiredService<IActivatedUserRecorder>().GetActivatedUsers(AgentHost.LicenseUuid));
        Assert.Equal("alice-id", recorded.UserId);
    }

    [Fact]
    public async Task LicenseInfo()
    {
        // Only Activate is needed: license info is asked of the licensing server, and this
        // endpoint needs no sign-in cookie.
        _host.Activate();

        var (status, body) = await _host.SendAsync(HttpMethod.Get, $"/licensing/licenses/{AgentHost.LicenseUuid}");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("Example Suite", body.GetProperty("data").GetProperty("name").GetString());
    }
}
