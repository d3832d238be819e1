/*
 * Stand-in for the servers the Licensing Agent talks to and that cannot be had here: the OpenID
 * Connect sign-in provider, the identity service (under /identity) and the licensing server
 * (under /licensing). It signs in the first seeded user without asking, keeps its data in
 * memory, and answers from the requests it got. Errors come back as
 * {"error": {"code": ..., "message": ...}}.
 */
using System.Security.Cryptography;
using System.Text;
using FENREZA.ID.Client;
using FENREZA.Licensing.Common;
using FENREZA.Licensing.Domain;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.Tokens;

namespace FENREZA.StandIn;

public class Program
{
    private const int UnknownAccount = 1001;
    private const int UnknownLicense = 1002;
    private const int UnknownModule = 1003;
    private const int UnknownAgentOrUser = 1004;
    private const int NotAllowed = 1005;

    public static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var tokens = new TokenIssuer(Path.Combine(Path.GetTempPath(), "fenreza-stand-in-signing-key.pem"));
        MapSignIn(app, store, tokens);
        MapIdentity(app, store, tokens);
        MapLicensing(app, store, tokens);
        app.Run();
    }

    private static IResult Error(int status, int code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    private static IResult AccountNotFound() => Error(404, UnknownAccount, "Unknown account.");

    private static void MapSignIn(WebApplication app, Store store, TokenIssuer tokens)
    {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = TokenIssuer.Issuer(request);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "authorize",
                ["token_endpoint"] = issuer + "oauth/token",
                ["jwks_uri"] = issuer + ".well-known/jwks.json",
                ["end_session_endpoint"] = issuer + "v2/logout",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
            });
        });

        app.MapGet("/.well-known/jwks.json", () => Results.Json(new { keys = new[] { tokens.Jwk() } }));

        app.MapGet("/authorize", (HttpRequest request) =>
        {
            var query = request.Query;
            string redirectUri = query["redirect_uri"].ToString();
            // Any client_id and any absolute redirect_uri are accepted here, and response_type and
            // scope are never read. An OpenID Connect provider instead accepts only registered
            // clients with their registered redirect URIs, and rejects a missing or unsupported
            // response_type.
            if (!Uri.IsWellFormedUriString(redirectUri, UriKind.Absolute) || string.IsNullOrEmpty(query["client_id"]))
                return Results.BadRequest("client_id and an absolute redirect_uri are needed.");

            // The code has no lifetime and stays redeemable until it is used. In OAuth 2.0 an
            // authorization code expires shortly after it is issued.
            var code = store.AddCode(new AuthorizationCode(store.Users[0].Id, query["client_id"]!, redirectUri,
                query["nonce"], query["code_challenge"], query["audience"]));
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri,
                new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
        });

        app.MapPost("/oauth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var issuer = TokenIssuer.Issuer(request);
            if (form["grant_type"] == "authorization_code")
            {
                var code = store.TakeCode(form["code"]);
                // The PKCE check always applies S256 and ignores code_challenge_method. A client
                // that sends the plain method therefore fails here, while PKCE also allows plain.
                // No client_secret is checked for this grant.
                if (code == null || code.RedirectUri != form["redirect_uri"] || code.ClientId != form["client_id"]
                    || (code.CodeChallenge != null && code.CodeChallenge != Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

                var user = store.User(code.UserId)!;
                var accessToken = tokens.Create(issuer, user.Id, code.Audience ?? issuer, new Dictionary<string, string?>());
                var idToken = tokens.Create(issuer, user.Id, code.ClientId, new Dictionary<string, string?>
                {
                    ["nonce"] = code.Nonce,
                    ["name"] = user.Name,
                    ["email"] = user.Email,
                    ["at_hash"] = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))[..16]),
                });
                return Results.Json(new { access_token = accessToken, id_token = idToken, token_type = "Bearer", expires_in = 3600 });
            }

            if (form["grant_type"] == "client_credentials")
            {
                var agent = store.AgentByClient(form["client_id"]);
                if (agent == null || agent.ClientSecret != form["client_secret"])
                    return Results.Json(new { error = "access_denied" }, statusCode: 401);

                var accessToken = tokens.Create(issuer, agent.ClientId, form["audience"].ToString(), new Dictionary<string, string?>());
                return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600 });
            }

            return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
        });

        // returnTo is followed to any address, and no client or id_token_hint is read. An OpenID
        // Connect provider redirects after logout only to addresses registered for the client.
        app.MapGet("/v2/logout", (string? returnTo) =>
            returnTo != null ? Results.Redirect(returnTo) : Results.Text("Signed out."));
    }

    private static void MapIdentity(WebApplication app, Store store, TokenIssuer tokens)
    {
        app.MapGet("/identity/profile", (HttpRequest request) =>
        {
            var user = store.User(tokens.Subject(request) ?? string.Empty);
            return user == null
                ? Error(401, 401, "A valid bearer token of a user is needed.")
                : Results.Json(new UserProfile { Id = user.Id, Name = user.Name, Email = user.Email });
        });
    }

    private static void MapLicensing(WebApplication app, Store store, TokenIssuer tokens)
    {
        // Every licensing call needs a bearer token of this issuer; its subject is the caller.
        var licensing = app.MapGroup("/licensing").AddEndpointFilter(async (context, next) =>
        {
            var caller = tokens.Subject(context.HttpContext.Request);
            if (caller == null)
                return Error(401, 401, "A valid bearer token is needed.");

            context.HttpContext.Items["caller"] = caller;
            lock (store)
            {
                return next(context).AsTask().Result;
            }
        });

        static string Caller(HttpContext context) => (string)context.Items["caller"]!;

        licensing.MapGet("/accounts", (HttpContext context, string? role, string? type) =>
            Results.Json(store.Accounts
                .Where(a => (role == "admin" ? a.Admins : a.Users).Contains(Caller(context)) && (type == null || a.Type == type))
                .Select(a => a.ToAccount())));

        licensing.MapGet("/accounts/{accountUuid}", (string accountUuid) =>
            store.Account(accountUuid) is { } account ? Results.Json(account.ToAccount()) : AccountNotFound());

        licensing.MapGet("/accounts/{accountUuid}/admins/{userId}", (string accountUuid, string userId) =>
            store.Account(accountUuid) is { } account ? Results.Json(account.Admins.Contains(userId)) : AccountNotFound());

        licensing.MapGet("/licenses", (HttpContext context) =>
        {
            var agent = store.AgentByClient(Caller(context));
            return agent == null
                ? Error(403, NotAllowed, "Only an agent has assigned licenses.")
                : Results.Json(store.AccountOfAgent(agent)!.Licenses);
        });

        licensing.MapGet("/accounts/{accountUuid}/licenses/{licenseUuid}", (string accountUuid, string licenseUuid) =>
            FindLicense(accountUuid, licenseUuid, out _, out var license) ?? Results.Json(license));

        licensing.MapGet("/accounts/{accountUuid}/licenses/{licenseUuid}/activated-users/count", (string accountUuid, string licenseUuid) =>
            FindLicense(accountUuid, licenseUuid, out var account, out _)
            ?? Results.Json(account!.ActivatedUsers.TryGetValue(licenseUuid, out var users) ? users.Count : 0));

        licensing.MapPost("/accounts/{accountUuid}/licenses/{licenseUuid}/activations",
            (HttpContext context, string accountUuid, string licenseUuid, LicenseActivationRequest request) =>
        {
            var error = FindLicense(accountUuid, licenseUuid, out var account, out var license);
            if (error != null)
                return error;
            if (!account!.Agents.Exists(a => a.ClientId == Caller(context)))
                return Error(403, NotAllowed, "Only an agent of the account activates its licenses.");
            if (request.Modules.Count == 0 || !request.Modules.All(license!.Modules.Contains) || string.IsNullOrEmpty(request.ClientInfo?.UserId))
                return Error(422, UnknownModule, "The modules are not part of the license, or the user is missing.");

            if (!account.ActivatedUsers.TryGetValue(licenseUuid, out var users))
                account.ActivatedUsers[licenseUuid] = users = [];
            users.Add(request.ClientInfo.UserId);
            var now = DateTime.UtcNow;
            return Results.Json(new LicenseToken { Uuid = licenseUuid, Modules = request.Modules, TokenStartDate = now, TokenExpireDate = now.AddDays(7) });
        });

        licensing.MapDelete("/accounts/{accountUuid}/users/{userId}", (string accountUuid, string userId) =>
        {
            if (store.Account(accountUuid) is not { } account)
                return AccountNotFound();
            if (account.Agents.RemoveAll(a => a.AccountUserId == userId) + account.Users.RemoveAll(u => u == userId) == 0)
                return Error(404, UnknownAgentOrUser, "Unknown user.");
            return Results.NoContent();
        });

        licensing.MapPatch("/accounts/{accountUuid}/agents/{agentId}", (string accountUuid, string agentId, AgentPatch patch) =>
        {
            if (store.Account(accountUuid) is not { } account)
                return AccountNotFound();
            if (account.Agents.Find(a => a.AgentId == agentId) is not { } agent)
                return Error(404, UnknownAgentOrUser, "Unknown agent.");
            agent.Name = patch.Name;
            return Results.NoContent();
        });

        licensing.MapPost("/accounts/{accountUuid}/agents", (HttpContext context, string accountUuid, AgentActivationRequest request) =>
        {
            if (store.Account(accountUuid) is not { } account)
                return AccountNotFound();
            if (!account.Admins.Contains(Caller(context)))
                return Error(403, NotAllowed, "Only an administrator of the account activates an agent.");

            using var peer = ImportEccPublicBlob(request.PublicKey);
            using var own = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP521);
            var key = own.DeriveKeyFromHash(peer.PublicKey, HashAlgorithmName.SHA256);
            var agent = new SeedAgent
            {
                AgentId = Guid.NewGuid().ToString(),
                AccountUserId = Guid.NewGuid().ToString(),
                Name = request.Name,
                ClientId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                ClientSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            };
            account.Agents.Add(agent);
            var token = new AgentActivationToken
            {
                PublicKey = ExportEccPublicBlob(own),
                AccountUuid = account.Uuid,
                AccountUserId = agent.AccountUserId,
                AgentId = agent.AgentId,
                ClientId = Encrypt(key, agent.ClientId),
                ClientSecret = Encrypt(key, agent.ClientSecret),
            };
            // Signed with the stand-in's own key, which the agent does not trust.
            token.Signature = tokens.SignHash(TokenHashCalculator.CalculateAgentActivationTokenHash(token));
            return Results.Json(token);
        });

        IResult? FindLicense(string accountUuid, string licenseUuid, out SeedAccount? account, out License? license)
        {
            account = store.Account(accountUuid);
            license = account?.Licenses.Find(l => string.Equals(l.Uuid, licenseUuid, StringComparison.OrdinalIgnoreCase));
            return account == null ? AccountNotFound()
                : license == null ? Error(404, UnknownLicense, "Unknown license.") : null;
        }
    }

    /// <summary>
    /// A P-521 public key in the layout the agent sends: magic "ECK5", the coordinate size, X, Y.
    /// </summary>
    private static ECDiffieHellman ImportEccPublicBlob(byte[] blob)
    {
        const int size = 66;
        if (blob.Length != 8 + 2 * size || BitConverter.ToInt32(blob, 4) != size)
            throw new FormatException("The public key is no P-521 key.");

        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP521,
            Q = new ECPoint { X = blob[8..(8 + size)], Y = blob[(8 + size)..] },
        });
    }

    private static byte[] ExportEccPublicBlob(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        return [.. Encoding.ASCII.GetBytes("ECK5"), .. BitConverter.GetBytes(q.X!.Length), .. q.X, .. q.Y!];
    }

    private static string Encrypt(byte[] key, string text)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv)]);
    }
}
