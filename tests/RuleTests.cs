/*
 * Most tests build LicenseMapper, ActivatedUserRecorder and ProtectFolder directly, with a
 * MockFileSystem, in-memory configuration and null loggers, and call them without HTTP. Mappers or
 * recorders that share one MockFileSystem read each other's files, which is how persistence is
 * checked. ProtectFolder is run against a hand-built HttpContext whose authentication service
 * hands out a chosen access token. The last two tests start a full AgentHost to check the redirect
 * for non-administrators and how errors become answers.
 */
using System.IdentityModel.Tokens.Jwt;
using System.IO.Abstractions.TestingHelpers;
using System.Net;
using System.Security.Claims;
using FENREZA.Licensing.Agent.Activation;
using FENREZA.Licensing.Agent.Mapping;
using FENREZA.Licensing.Agent.Middleware;
using FENREZA.Licensing.Domain;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace FENREZA.Licensing.Agent.Tests;

/// <summary>
/// The rules the jobs rest on: license mapping, recording of activated users, folder protection
/// and the mapping of errors to answers.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Each mapper gets agent:uuid "agent". Mappers given the same file system therefore share one
    /// mapping file.
    /// </summary>
    private static LicenseMapper CreateMapper(MockFileSystem fileSystem) =>
        new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["agent:uuid"] = "agent" }).Build(),
            fileSystem, NullLogger<LicenseMapper>.Instance);

    /// <summary>
    /// The username is also used as the client's user id, so recorder results can be checked by
    /// UserId.
    /// </summary>
    private static AgentLicenseActivationRequest Request(string username, string domain, params int[] modules) => new()
    {
        SensitiveAdUser = new SensitiveAdUserProfile { Username = username, Domain = domain },
        LicenseActivationRequest = new LicenseActivationRequest { Modules = [.. modules], ClientInfo = new ClientInfo { UserId = username } },
    };

    [Fact]
    public void MapperMergesUserAndDomainModulesPerLicense()
    {
        var mapper = CreateMapper(new MockFileSystem());
        mapper.SetConfiguration(
        [
            new LicenseMapping { Uuid = "L1", Modules = [1, 2, 3], Users = [new UserMapping { User = "Alice@Corp", Modules = [1, 2] }], Domains = [new DomainMapping { Domain = "corp", Modules = [2, 3] }] },
            new LicenseMapping { Uuid = "L2", Modules = [4], Domains = [new DomainMapping { Domain = "corp", Modules = [4] }] },
        ]);

        var alice = mapper.GetAvailableModuleIds(new SensitiveUser("alice", "CORP"));
        var bob = mapper.GetAvailableModuleIds(new SensitiveUser("bob", "corp"));
        var stranger = mapper.GetAvailableModuleIds(new SensitiveUser("alice", "other"));

        // Results come back with lower-case license uuids. Alice gets user modules 1,2 plus domain
        // modules 2,3 of L1, giving 1,2,3 once each, plus module 4 of L2 through the domain.
        Assert.Equal(["l1:1", "l1:2", "l1:3", "l2:4"], alice.Select(m => $"{m.LicenseUuid}:{m.ModuleId}").Order());
        // Bob has no user entry, so he gets only the domain modules: 2 and 3 of L1 and 4 of L2.
        Assert.Equal(["l1:2", "l1:3", "l2:4"], bob.Select(m => $"{m.LicenseUuid}:{m.ModuleId}").Order());
        Assert.Empty(stranger);
    }

    [Fact]
    public void MapperValidatesEveryModuleAgainstTheLicenseItMapsTo()
    {
        var mapper = CreateMapper(new MockFileSystem());
        mapper.SetConfiguration(
        [
            new LicenseMapping { Uuid = "L1", Modules = [1, 2], Users = [new UserMapping { User = "alice@corp", Modules = [1, 5] }] },
            new LicenseMapping { Uuid = "L2", Modules = [3], Domains = [new DomainMapping { Domain = "*.corp.local", Modules = [3] }] },
        ]);

        // The license uuid and the user are matched ignoring case.
        Assert.True(mapper.ValidateLicenseActivationRequest("l1", Request("Alice", "Corp", 1)));
        // Module 5 is mapped to the user but not part of the license, module 2 is not mapped to her.
        Assert.False(mapper.ValidateLicenseActivationRequest("L1", Request("alice", "corp", 5)));
        // Module 1 is allowed but module 2 is not, and one module that is not allowed is enough to
        // refuse the whole request.
        Assert.False(mapper.ValidateLicenseActivationRequest("L1", Request("alice", "corp", 1, 2)));
        // A request with no modules is refused.
        Assert.False(mapper.ValidateLicenseActivationRequest("L1", Request("alice", "corp")));
        // L2 has no entry for alice or corp, and module 1 is not part of L2.
        Assert.False(mapper.ValidateLicenseActivationRequest("L2", Request("alice", "corp", 1)));
        // A wildcard domain covers the subdomains, not the domain itself.
        Assert.True(mapper.ValidateLicenseActivationRequest("L2", Request("bob", "eu.corp.local", 3)));
        // The bare domain corp.local does not match *.corp.local.
        Assert.False(mapper.ValidateLicenseActivationRequest("L2", Request("bob", "corp.local", 3)));
    }

    [Fact]
    public void MapperReloadsItsFile()
    {
        var fileSystem = new MockFileSystem();
        // The first mapper starts with no file, and UpdateConfiguration writes L2 to the shared
        // file system.
        CreateMapper(fileSystem).UpdateConfiguration(
            new LicenseMapping { Uuid = "L2", Modules = [2], Users = [new UserMapping { User = "alice@corp", Modules = [2] }] });

        var reloaded = CreateMapper(fileSystem);

        // A new mapper reads the file at construction. The stored uuid keeps its original case
        // "L2".
        Assert.Equal(["L2"], reloaded.GetConfiguration().Select(m => m.Uuid));
        Assert.Equal([2], reloaded.GetAvailableModuleIds(new SensitiveUser("alice", "corp")).Select(m => m.ModuleId));
    }

    /// <summary>
    /// EnableLogPII is off unless a test asks for it.
    /// </summary>
    private static ActivatedUserRecorder CreateRecorder(MockFileSystem fileSystem, bool enablePII = false) =>
        new(fileSystem, NullLogger<ActivatedUserRecorder>.Instance, Options.Create(new FeatureOptions { EnableLogPII = enablePII }));

    /// <summary>
    /// Tokens start 8 days back and expire expiresInDays from now; a negative value gives a token
    /// that has already expired.
    /// </summary>
    private static LicenseToken Token(string uuid, int expiresInDays) =>
        new() { Uuid = uuid, TokenStartDate = DateTime.UtcNow.AddDays(-8), TokenExpireDate = DateTime.UtcNow.AddDays(expiresInDays) };

    [Fact]
    public void RecorderReplacesRepeatedActivationsAndLeavesOutExpiredOnes()
    {
        var recorder = CreateRecorder(new MockFileSystem());

        recorder.Record(Request("alice", "corp", 1), Token("L1", -1));
        recorder.Record(Request("bob", "corp", 1), Token("L1", -1));
        recorder.Record(Request("bob", "corp", 1), Token("L1", 7));
        recorder.Record(Request("carol", "corp", 1), Token("L2", 7));

        // Alice's only token has expired, so she is left out. Bob's second recording replaces the
        // expired first one, so he appears once. The lower-case "l1" still matches L1.
        Assert.Equal(["bob"], recorder.GetActivatedUsers("l1").Select(u => u.UserId));
        // A blank license uuid selects the unexpired users of all licenses.
        Assert.Equal(["bob", "carol"], recorder.GetActivatedUsers(" ").Select(u => u.UserId).Order());
    }

    [Fact]
    public void RecorderPersistsItsFileAndMasksNamesUnlessPIIIsEnabled()
    {
        var fileSystem = new MockFileSystem();
        CreateRecorder(fileSystem).Record(Request("alice", "corp", 1), Token("L1", 7));
        // The second recorder is created after alice was saved, and the reload shows both entries,
        // so her record is kept.
        CreateRecorder(fileSystem, enablePII: true).Record(Request("bob", "corp", 1), Token("L1", 7));

        var reloaded = CreateRecorder(fileSystem).GetActivatedUsers("L1").OrderBy(u => u.UserId).ToList();

        Assert.Equal(["alice", "bob"], reloaded.Select(u => u.UserId));
        // Masking depends on the recorder that made the entry: alice's was made without PII and is
        // masked, bob's with PII and is kept.
        Assert.Equal(["****", "bob"], reloaded.Select(u => u.Username));
        Assert.Equal(["****", "corp"], reloaded.Select(u => u.DomainName));
        Assert.All(reloaded, u => Assert.True(u.ActivationExpireDate > DateTime.UtcNow));
    }

    /// <summary>
    /// Hands ProtectFolder the given access token and notes a challenge.
    /// </summary>
    private sealed class TokenAuthentication(string accessToken) : IAuthenticationService
    {
        /// <summary>
        /// Set only by ChallengeAsync, so the theory can see whether ProtectFolder challenged.
        /// </summary>
        public bool Challenged { get; private set; }

        public Task<AuthenticateResult> AuthenticateAsync(HttpContext context, string? scheme)
        {
            // The given token is stored under access_token so that ProtectFolder can read its
            // expiry from the authentication result.
            var properties = new AuthenticationProperties();
            properties.StoreTokens([new AuthenticationToken { Name = "access_token", Value = accessToken }]);
            // Authentication always succeeds with the context's current user; whether that user is
            // signed in is decided by the test data.
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(context.User, properties, "test")));
        }

        public Task ChallengeAsync(HttpContext context, string? scheme, AuthenticationProperties? properties)
        {
            Challenged = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// ProtectFolder is not expected to forbid, sign in or sign out in these cases; if it did,
        /// the test would fail.
        /// </summary>
        public Task ForbidAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();

        public Task SignInAsync(HttpContext context, string? scheme, ClaimsPrincipal principal, AuthenticationProperties? properties) => throw new NotSupportedException();

        public Task SignOutAsync(HttpContext context, string? scheme, AuthenticationProperties? properties) => throw new NotSupportedException();
    }

    /// <summary>
    /// Rows: a signed-in user with a valid token passes; "/Admin/users" falls under "/admin"
    /// despite the case and is challenged without sign-in; an expired token is challenged;
    /// "/administrator" is outside the folder and passes without sign-in.
    /// </summary>
    [Theory]
    [InlineData("/admin", true, 60, true, false)]
    [InlineData("/Admin/users", false, 60, false, true)]
    [InlineData("/admin", true, -5, false, true)]
    [InlineData("/administrator", false, 60, true, false)]
    public async Task ProtectFolderLetsThroughOnlySignedInUsersWithUnexpiredTokens(string path, bool signedIn, int expiresInMinutes, bool passes, bool challenged)
    {
        // The token is unsigned. Its notBefore lies 10 minutes back, so an expiry of -5 minutes
        // still comes after it, which the JwtSecurityToken constructor requires.
        var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: [new Claim("sub", "auth0|ada")],
            notBefore: DateTime.UtcNow.AddMinutes(-10), expires: DateTime.UtcNow.AddMinutes(expiresInMinutes)));
        var authentication = new TokenAuthentication(token);
        // Authorization uses the test authentication service and a policy named "Authenticated"
        // that requires an authenticated user.
        var services = new ServiceCollection().AddLogging().AddSingleton<IAuthenticationService>(authentication)
            .AddAuthorization(o => o.AddPolicy("Authenticated", p => p.RequireAuthenticatedUser())).BuildServiceProvider();
        var context = new DefaultHttpContext { RequestServices = services };
        context.Request.Path = path;
        // A ClaimsIdentity without an authentication type is not authenticated, so the policy
        // fails for the not-signed-in rows.
        context.User = new ClaimsPrincipal(signedIn ? new ClaimsIdentity([new Claim("sub", "auth0|ada")], "test") : new ClaimsIdentity());
        var passed = false;
        // The Controller is built from empty configuration and is never activated here.
        var controller = new Controller(new ConfigurationBuilder().Build(), null!, NullLoggerFactory.Instance);
        // The next middleware only notes that the request was passed on.
        var folder = new ProtectFolder(_ => { passed = true; return Task.CompletedTask; },
            new ProtectFolderOptions { Path = "/admin", PolicyName = "Authenticated" }, controller);

        await folder.Invoke(context, services.GetRequiredService<IAuthorizationService>());

        Assert.Equal(passes, passed);
        Assert.Equal(challenged, authentication.Challenged);
    }

    [Fact]
    public async Task ProtectFolderSendsNonAdministratorsOfTheActivatedAccountToTheErrorPage()
    {
        using var host = new AgentHost();
        await host.SignInAsync();
        // The agent is activated for OtherAccountUuid, an account that the signed-in user does not
        // administer.
        host.Activate(AgentHost.OtherAccountUuid);

        var response = await host.Client.GetAsync("/admin");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Instead of a challenge, the signed-in user is redirected to the not-admin error page.
        Assert.Equal("/error/not-admin", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task ErrorsOfTheLicensingServerGive422WithTheirCodeAndOthers500()
    {
        using var host = new AgentHost();

        // Before activation the request fails inside the agent and gives 500 with code 500.
        var (inactive, inactiveBody) = await host.SendAsync(HttpMethod.Get, $"/licensing/licenses/{AgentHost.LicenseUuid}");
        host.Activate();
        var (unknown, unknownBody) = await host.SendAsync(HttpMethod.Get, "/licensing/licenses/unknown");

        Assert.Equal(HttpStatusCode.InternalServerError, inactive);
        Assert.Equal(500, inactiveBody.GetProperty("error").GetProperty("code").GetInt32());
        Assert.Equal(HttpStatusCode.UnprocessableEntity, unknown);
        // Once activated, the licensing server's own error code (1002 for an unknown license) is
        // passed on with 422.
        Assert.Equal(1002, unknownBody.GetProperty("error").GetProperty("code").GetInt32());
    }
}
