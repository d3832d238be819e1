/*
 * Serves client-facing licensing requests under "licensing": which modules a directory user may
 * use, license activation on that user's behalf, and license lookup. The mapper decides module
 * availability and vets each activation request before any server call is made. Server calls use
 * the agent's own token and account from Controller. Each successful activation is stored through
 * the activated-user recorder, which the admin endpoints read back.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using FENREZA.Api.Client;
using FENREZA.ID.Client;
using FENREZA.Licensing.Agent.Activation;
using FENREZA.Licensing.Agent.Mapping;
using FENREZA.Licensing.Common;
using FENREZA.Licensing.Domain;
using FENREZA.Licensing.Server.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


#pragma warning disable CA1031

namespace FENREZA.Licensing.Agent.Controllers;

[Route("licensing")]
[ApiController]
public class LicensingController : BaseController
{
    private readonly ILogger<LicensingController> _logger;
    private readonly ILicenseMapper _mapper;
    private readonly IActivatedUserRecorder _activatedUserRecorder;

    public LicensingController(Controller controller, IConfiguration config,
        IHttpClientFactory clientFactory, ILicenseMapper mapper, IActivatedUserRecorder activatedUserRecorder, ILoggerFactory loggerFactory)
        : base(config, clientFactory, controller, loggerFactory)
    {
        _mapper = mapper;
        _activatedUserRecorder = activatedUserRecorder;
        _logger = loggerFactory.CreateLogger<LicensingController>();
    }

    [HttpPost]
    [Route("modules/request")]
    public IActionResult GetModules([FromBody] SensitiveAdUserProfile sensitiveAdProfile)
    {
        return ExecuteWithErrorHandling(() =>
        {
            var adUser = new SensitiveUser(sensitiveAdProfile.Username, sensitiveAdProfile.Domain);
            _logger.LogInformation("{AdUser} requested available modules.", sensitiveAdProfile);

            // A request missing a user name or domain gets an empty list with status 200, not an
            // error, and the mapper is never asked.
            if (adUser.Username == null || adUser.DomainName == null)
            {
                return ObjectResult(HttpStatusCode.OK, Array.Empty<int>());
            }

            var activeModules = _mapper.GetAvailableModuleIds(adUser);
            // The module ids are joined only for the log line; for example, ids 3 and 7 give "3,
            // 7". The response still returns the full module objects.
            var builder = new StringBuilder();
            var first = true;
            foreach (var activeModule in activeModules)
            {
                if (!first) builder.Append(", ");
                builder.Append(activeModule.ModuleId);
                first = false;
            }
            _logger.LogInformation("Available modules: {Modules}", builder);

            return ObjectResult(HttpStatusCode.OK, activeModules);
        });
    }


    [HttpPost]
    [Route("licenses/{licenseUuid}/activate")]
    public async Task<IActionResult> ActivateLicense([FromRoute] string licenseUuid, [FromBody] AgentLicenseActivationRequest activationRequest)
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            var adUser = activationRequest.SensitiveAdUser;
            _logger.LogInformation("License activation requested: {LicenseUuid} for {AdUser} requested available modules.", licenseUuid, adUser);

            // The mapper must accept the license and the requested modules before the server is
            // contacted. A rejection returns 403 with code 3084.
            bool valid = _mapper.ValidateLicenseActivationRequest(licenseUuid, activationRequest);
            if (!valid)
                return JsonError(HttpStatusCode.Forbidden, 3084, "Attempt to activate an unassigned license or module.");

            var lsc = CreateLicensingServerClient(Controller.GetAccessToken());
            // Only the inner LicenseActivationRequest is sent to the server; the directory user
            // stays local.
            var licenseToken = await lsc.PostLicenseActivationAsync(Controller.AccountUuid, licenseUuid, activationRequest.LicenseActivationRequest);

            // Recording happens only after the server returns a token, so a failed activation
            // leaves no record.
            _activatedUserRecorder.Record(activationRequest, licenseToken);

            return ObjectResult(HttpStatusCode.OK, licenseToken);
        });
    }


    [HttpGet]
    [Route("licenses/{licenseUuid}")]
    public async Task<IActionResult> GetLicense([FromRoute] string licenseUuid)
    {
        return await ExecuteWithErrorHandlingAsync(async () =>
        {
            _logger.LogInformation("License requested: {LicenseUuid}", licenseUuid);

            var lsc = CreateLicensingServerClient(Controller.GetAccessToken());
            // The license is looked up within the agent's activated account, with no mapper check.
            var license = await lsc.GetLicenseAsync(Controller.AccountUuid, licenseUuid);

            return ObjectResult(HttpStatusCode.OK, license);
        });
    }
}
