/*
 * Common base for the agent's API controllers. It holds configuration, the HTTP client factory,
 * the shared Controller and the logger factory, and builds licensing-server and identity clients
 * from the origin:url and identity:url settings. Every response is wrapped in a ResultObject
 * envelope whose HttpStatus mirrors the real status code. The two ExecuteWithErrorHandling
 * wrappers map ApiException to 422 and any other exception to 500, using the same envelope.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Text.Json;
using FENREZA.Api.Client;
using FENREZA.ID.Client;
using FENREZA.Licensing.Domain;
using FENREZA.Licensing.Server.Client;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace FENREZA.Licensing.Agent.Controllers;

public class BaseController : ControllerBase
{
    protected readonly IConfiguration Configuration;
    protected readonly IHttpClientFactory HttpClientFactory;
    protected readonly Controller Controller;
    protected readonly ILoggerFactory LoggerFactory;
    private readonly ILogger<BaseController> _logger;

    public BaseController(IConfiguration configuration, IHttpClientFactory httpClientFactory, Controller controller, ILoggerFactory loggerFactory)
    {
        Configuration = configuration;
        HttpClientFactory = httpClientFactory;
        Controller = controller;
        LoggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BaseController>();
    }

    /// <summary>
    /// Parses the access token only to read its subject, then lets Controller.IsAdmin decide using
    /// that subject and the raw token. A missing or malformed token makes ReadJwtToken throw, which
    /// the wrappers report as 500.
    /// </summary>
    protected async Task<bool> IsAuthorized(HttpContext context)
    {
        var accessToken = await context.GetTokenAsync("access_token");
        var handler = new JwtSecurityTokenHandler();
        var jsonToken = handler.ReadJwtToken(accessToken);
        return await Controller.IsAdmin(jsonToken.Subject, accessToken);
    }

    protected LicensingServerClient CreateLicensingServerClient(string? accessToken)
    {
        // Both client factories use the named "licensing" HttpClient. The null-forgiving operators
        // only silence warnings, so a missing setting is passed on as null.
        var httpClient = HttpClientFactory.CreateClient("licensing");
        var licenseServerUri = Configuration["origin:url"];
        return new LicensingServerClient(httpClient, licenseServerUri!, accessToken!, LoggerFactory);
    }

    protected IdentityClient CreateIDClient(string accessToken)
    {
        var httpClient = HttpClientFactory.CreateClient("licensing");
        var identityUri = Configuration["identity:url"];
        // If identity:url is not set, the Uri constructor throws, which the wrappers report as
        // 500.
        return new IdentityClient(httpClient, new Uri(identityUri!), accessToken!, LoggerFactory);
    }

    protected IActionResult ObjectResult(System.Net.HttpStatusCode httpStatusCode, object data)
    {
        var resultObj = new ResultObject
        {
            Data = data,
            HttpStatus = (int)httpStatusCode,
        };

        // The JSON is serialized here with the shared options and returned as a ContentResult, so
        // MVC output formatters do not shape the body. For example, a 200 response carries
        // HttpStatus 200 and the data in the body.
        return new ContentResult
        {
            Content = GetJson(resultObj),
            ContentType = "application/json",
            StatusCode = (int)httpStatusCode
        };
    }

    protected IActionResult HttpStatusResult(System.Net.HttpStatusCode httpStatusCode)
    {
        var resultObj = new ResultObject
        {
            HttpStatus = (int)httpStatusCode,
        };

        // Produces an envelope with only HttpStatus set, used where an action has no payload.
        return new ContentResult
        {
            Content = GetJson(resultObj),
            ContentType = "application/json",
            StatusCode = (int)httpStatusCode
        };
    }

    protected IActionResult JsonError(System.Net.HttpStatusCode httpStatusCode, int errorCode, string message)
    {
        var resultObj = new ResultObject
        {
            Error = new ErrorObject
            {
                Message = message,
                Code = errorCode,
            },
            HttpStatus = (int)httpStatusCode,
        };

        // Error envelopes carry both the HTTP status and a separate numeric code, which need not
        // match; for example, Forbidden can be paired with 3084.
        return new ContentResult
        {
            Content = GetJson(resultObj),
            ContentType = "application/json",
            StatusCode = (int)httpStatusCode
        };
    }

    private static string GetJson<T>(T data)
    {
        return JsonSerializer.Serialize(data, global::Global.DefaultJsonSerializerOptions);
    }

    protected internal async Task<IActionResult> ExecuteWithErrorHandlingAsync(Func<Task<IActionResult>> func)
    {
        try
        {
            return await func();
        }
        catch (ApiException ex)
        {
            var message = $"Licensing Server Error: '{ex.Message}'.";
            _logger.LogError(ex, message);
            return JsonError(HttpStatusCode.UnprocessableEntity /*422*/, ex.Error.Code, message);
        }
        catch (Exception ex)
        {
            var message = $"Internal Server Error: {ex.Message}";
            _logger.LogError(ex, message);
            // The body carries the bare exception message, while the log entry adds the "Internal
            // Server Error" prefix.
            return JsonError(HttpStatusCode.InternalServerError /*500*/, 500, ex.Message);
        }
    }

    /// <summary>
    /// Synchronous twin of the async wrapper, with the same exception-to-status mapping, for
    /// actions that do not await.
    /// </summary>
    protected internal IActionResult ExecuteWithErrorHandling(Func<IActionResult> func)
    {
        try
        {
            return func();
        }
        catch (ApiException ex)
        {
            var message = $"Licensing Server Error: '{ex.Message}'.";
            _logger.LogError(ex, message);
            return JsonError(HttpStatusCode.UnprocessableEntity /*422*/, ex.Error.Code, message);
        }
        catch (Exception ex)
        {
            var message = $"Internal Server Error: {ex.Message}";
            _logger.LogError(ex, message);
            return JsonError(HttpStatusCode.InternalServerError /*500*/, 500, ex.Message);
        }
    }
}
