/*
 * Exposes admin HTTP endpoints under admin/api that drive the shared agent Controller: activation
 * and deactivation, agent settings, the license-mapping configuration, and read-only queries for
 * status, accounts, licenses and activated users. Activation runs an elliptic-curve Diffie-Hellman
 * exchange with the licensing server, then decrypts the returned client id and secret with the
 * derived key and hands them to Controller. Calls made on behalf of the signed-in admin use that
 * user's access token from HttpContext, while status and license queries use the agent's own token
 * from Controller.GetAccessToken(). Every action runs inside the base class wrappers, which turn
 * thrown exceptions into JSON error envelopes.
 */
using System.Text.Json;
using FENREZA.Api.Client;
using FENREZA.ID.Client;
using FENREZA.Licensing.Agent.Activation;
using FENREZA.Licensing.Agent.Mapping;
using FENREZA.Licensing.Common;
using FENREZA.Licensing.Domain;
using FENREZA.Licensing.Server.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FENREZA.Licensing.Agent.Controllers;

[Authorize]
[Route("admin/api")]
[ApiController]
public class AdminApiController : BaseController
{
    private readonly ILogger<AdminApiController> _logger;
    private readonly ILicenseMapper _mapper;
    private readonly IActivatedUserRecorder _activatedUserRecorder;
    /// <summary>
    /// Written only by Activate, after both secrets are decrypted; being internal, it can be read
    /// from elsewhere in the assembly.
    /// </summary>
    internal AgentCredentials _agentCredentialsForTesting; // Temporary workaround to test API endpoint

    public AdminApiController(Controller controller, IConfiguration config,
        IHttpClientFactory clientFactory, ILicenseMapper mapper, IActivatedUserRecorder activatedUserRecorder, ILoggerFactory loggerFactory)
        : base(config, clientFactory, controller, loggerFactory)
    {
        _mapper = mapper;
        _activatedUserRecorder = activatedUserRecorder;
        _logger = loggerFactory.CreateLogger<AdminApiController>();
    }

    [HttpPost]
    [Route("activate")]
    public async Task<IActionResult> Activate([FromBody] AgentActivationRequestLocal activationRequest)
    {
        // Work happens inside the wrapper, so a failure in key creation, the server call or
        // decryption becomes a 422 or 500 envelope instead of an unhandled exception.
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("Activate called");

            var accountUuid = activationRequest.AccountUuid;
            var name = activationRequest.Name;

            // Both inputs are checked before any key is generated or any request is sent;
            // whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(accountUuid))
                return JsonError(System.Net.HttpStatusCode.BadRequest, 25/*Bad Request*/, "Parameter 'account' missing.");
            if (string.IsNullOrWhiteSpace(name))
                return JsonError(System.Net.HttpStatusCode.BadRequest, 25/*Bad Request*/, "Parameter 'name' missing.");

            // A fresh P-521 key pair is created for each call and disposed when the lambda ends,
            // so no key material persists between activations.
            using var key = System.Security.Cryptography.CngKey.Create(
                System.Security.Cryptography.CngAlgorithm.ECDiffieHellmanP521
            );
            using var dh = new System.Security.Cryptography.ECDiffieHellmanCng(key);
            // With the Hash derivation function and SHA-256, DeriveKeyMaterial returns the SHA-256
            // hash of the shared secret, which is 32 bytes. The server must derive the same bytes
            // from its own side for the AES decryption below to succeed.
            dh.KeyDerivationFunction = System.Security.Cryptography.ECDiffieHellmanKeyDerivationFunction.Hash;
            dh.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;

            // Only the public half of the key is exported and sent; the private half stays inside
            // the CNG key object.
            var agentActivationRequest = new AgentActivationRequest
            {
                PublicKey = dh.Key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob),
                Name = name,
                Version = 1,
            };

            // The server call is made as the signed-in admin, using the token stored by the
            // authentication handler.
            var accessToken = await HttpContext.GetTokenAsync("access_token");
            var lsc = CreateLicensingServerClient(accessToken);
            var agentActivationToken = await lsc.PostAgent(accountUuid, agentActivationRequest);

            // The token is checked against the configured origin URL before its public key is
            // used. On failure nothing is stored on Controller and the caller gets a 422.
            if (AgentActivationTokenValidator.ValidateToken(agentActivationToken, Configuration["origin:url"]))
            {
                // The peer key must be in the same EccPublicBlob format that this side exported,
                // or Import throws and the wrapper returns 500.
                using var peerKey = System.Security.Cryptography.CngKey.Import(agentActivationToken.PublicKey,
                    System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);

                var keyMaterial = dh.DeriveKeyMaterial(peerKey);
                using var aes = new AesCrypt(keyMaterial);

                // ClientId and ClientSecret arrive encrypted under the derived key. If either
                // DecryptString throws, the code below is never reached and the agent keeps its
                // previous state.
                AgentCredentials agentCreds = new AgentCredentials
                {
                    AccountUuid = agentActivationToken.AccountUuid,
                    AccountUserId = agentActivationToken.AccountUserId,
                    AgentId = agentActivationToken.AgentId,
                    ClientId = await aes.DecryptString(agentActivationToken.ClientId),
                    ClientSecret = await aes.DecryptString(agentActivationToken.ClientSecret),
                };
                _agentCredentialsForTesting = agentCreds; // Temporary workaround to test API endpoint

                // Controller becomes active before its settings are replaced. The new settings
                // carry only the name, so any earlier settings are dropped.
                Controller.Activate(agentCreds);
                Controller.Settings = new AgentSettings { Name = name };


                _logger.LogInformation("Activation successful");
                return HttpStatusResult(System.Net.HttpStatusCode.OK);
            }
            else
            {
                var errorMessage = "Error: Invalid activation token received.";
                _logger.LogError(errorMessage);
                return JsonError(System.Net.HttpStatusCode.UnprocessableEntity /*422*/, 422 /*422*/, errorMessage);
            }
        });
    }


    [HttpPost]
    [Route("deactivate")]
    public async Task<IActionResult> Deactivate()
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            // A separate admin check runs on top of [Authorize]; it asks Controller.IsAdmin
            // through the base class.
            if (!await IsAuthorized(HttpContext))
                return HttpStatusResult(System.Net.HttpStatusCode.Forbidden);

            if (Controller.Active)
            {
                _logger.LogInformation("/admin/api/deactivate called");

                var accessToken = await HttpContext.GetTokenAsync("access_token");
                var lsc = CreateLicensingServerClient(accessToken);
                // The server-side user is deleted first. If that call throws,
                // Controller.Deactivate is skipped and the agent stays active locally.
                await lsc.DeleteUser(Controller.AccountUuid, Controller.AccountUserId);

                _logger.LogInformation("Deactivation successful");
                Controller.Deactivate();
                return HttpStatusResult(System.Net.HttpStatusCode.OK);
            }
            else
            {
                var errorMessage = "Agent already deactivated.";
                _logger.LogError(errorMessage);
                // Calling deactivate on an inactive agent returns 422 with code 23, and no server
                // call is made.
                return JsonError(System.Net.HttpStatusCode.UnprocessableEntity /*422*/, 23 /*conflict*/, errorMessage);
            }
        });
    }


    [HttpGet]
    [Route("configuration/settings")]
    public IActionResult GetSettings()
    {
        _logger.LogInformation("GetSettings called");

        return ExecuteWithErrorHandling(() =>
        {
            return ObjectResult(System.Net.HttpStatusCode.OK, Controller.Settings);
        });
    }


    [HttpPut]
    [Route("configuration/settings")]
    public async Task<IActionResult> PutSettings([FromBody] AgentSettings settings)
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("PutSettings called");
            // The server is patched only when the name actually changes. The comparison is
            // ordinal, so "Agent" to "agent" counts as a rename.
            var oldName = Controller.Settings.Name;
            var newName = settings.Name;
            if (!oldName.Equals(newName, StringComparison.Ordinal))
            {
                AgentPatch agent = new AgentPatch { Name = settings.Name };
                var accessToken = await HttpContext.GetTokenAsync("access_token");
                var lsc = CreateLicensingServerClient(accessToken);
                // The server is patched before local settings are replaced, so a failed patch
                // leaves Controller.Settings unchanged.
                await lsc.PatchAgent(Controller.AccountUuid, Controller.AgentId, agent);
            }
            // The whole settings object is replaced, not just the name.
            Controller.Settings = settings;
            return HttpStatusResult(System.Net.HttpStatusCode.OK);
        });
    }


    [HttpGet]
    [Route("configuration/license-mapping")]
    public IActionResult GetLicenseMapping()
    {
        return ExecuteWithErrorHandling(() =>
        {
            _logger.LogInformation("GetLicenseMapping called");
            return ObjectResult(System.Net.HttpStatusCode.OK, _mapper.GetConfiguration());
        });
    }


    [HttpPost]
    [Route("configuration/license-mapping")]
    public IActionResult PostLicenseMapping([FromBody] LicenseMapping mapping)
    {
        return ExecuteWithErrorHandling(() =>
        {
            _logger.LogInformation("PostLicenseMapping called");
            // POST passes a single mapping to UpdateConfiguration, while PUT below passes a whole
            // list to SetConfiguration.
            _mapper.UpdateConfiguration(mapping);
            return HttpStatusResult(System.Net.HttpStatusCode.OK);
        });
    }


    [HttpPut]
    [Route("configuration/license-mapping")]
    public IActionResult PutLicenseMapping([FromBody] List<LicenseMapping> map)
    {
        return ExecuteWithErrorHandling(() =>
        {
            _logger.LogInformation("PutLicenseMapping called");
            _mapper.SetConfiguration(map);
            return HttpStatusResult(System.Net.HttpStatusCode.OK);
        });
    }


    [HttpGet]
    [Route("userinfo")]
    public async Task<IActionResult> UserInfo()
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("UserInfo called");

            var accessToken = await HttpContext.GetTokenAsync("access_token");
            // The profile is fetched from the identity service with the signed-in user's own
            // token.
            var idClient = CreateIDClient(accessToken);
            var data = await idClient.GetUserProfile();
            return ObjectResult(System.Net.HttpStatusCode.OK, data);
        });
    }


    [HttpGet]
    [Route("status")]
    public async Task<IActionResult> Status()
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("Status called");

            AgentActivationStatus data;
            // An inactive agent answers with Activated = false alone, without contacting the
            // server. An active one queries its account with the agent token.
            if (Controller.Active)
            {
                var lsc = CreateLicensingServerClient(Controller.GetAccessToken());
                var account = await lsc.GetAccount(Controller.AccountUuid);
                data = new AgentActivationStatus
                {
                    Activated = true,
                    Account = account,
                    Settings = Controller.Settings,
                    Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
                };
            }
            else
            {
                data = new AgentActivationStatus
                {
                    Activated = false,
                };
            }

            return ObjectResult(System.Net.HttpStatusCode.OK, data);
        });
    }


    [HttpGet]
    [Route("accounts")]
    public async Task<IActionResult> Accounts()
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("Accounts called");

            var accessToken = await HttpContext.GetTokenAsync("access_token");
            var lsc = CreateLicensingServerClient(accessToken);
            // The two string arguments are passed to the server's account query as they stand. The
            // user's token decides which accounts come back.
            var accounts = await lsc.GetAccounts("admin", "team");
            return ObjectResult(System.Net.HttpStatusCode.OK, accounts);
        });
    }


    [HttpGet]
    [Route("licenses")]
    public async Task<IActionResult> GetLicenses()
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("GetLicenses called");

            // This uses the agent token rather than the user token, so the result is the set of
            // licenses assigned to this agent.
            var lsc = CreateLicensingServerClient(Controller.GetAccessToken());
            var licenses = await lsc.GetAssignedLicensesAsync();
            return ObjectResult(System.Net.HttpStatusCode.OK, licenses);
        });
    }

    [HttpGet]
    [Route("{licenseUuid}/activated-user-count")]
    public async Task<IActionResult> GetUserCount(string licenseUuid)
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("Activated-user-count called");

            var lsc = CreateLicensingServerClient(Controller.GetAccessToken());
            // licenseUuid comes from the route, and the account comes from Controller's activation
            // state.
            var licenseCount = await lsc.ActivatedUserCount(Controller.AccountUuid, licenseUuid);

            return ObjectResult(System.Net.HttpStatusCode.OK, licenseCount);
        });
    }


    [HttpGet]
    [Route("activated-user")]
    public IActionResult GetActivatedUsers([FromQuery] string licenseUuid)
    {
        return ExecuteWithErrorHandling(() =>
        {
            _logger.LogInformation("Activated-user called");

            // Answered from the local recorder without a server call. licenseUuid comes from the
            // query string, not the route.
            var activatedUsers = _activatedUserRecorder.GetActivatedUsers(licenseUuid);

            return ObjectResult(System.Net.HttpStatusCode.OK, activatedUsers);
        });
    }
}
