/*
 * Replacement for a library that is not available: the JSON-over-HTTP base of the agent's
 * clients, and the error that a non-success answer raises.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace FENREZA.Api.Client;

public class ApiError
{
    public int Code { get; set; }

    public string Message { get; set; }
}

public class ApiException : Exception
{
    public ApiException(ApiError error)
        : base(error.Message)
    {
        Error = error;
    }

    public ApiError Error { get; }
}

/// <summary>
/// Sends requests below a base address with a bearer token. A server error comes back as
/// {"error": {"code": ..., "message": ...}} and is thrown as ApiException; any other failure
/// answer is thrown with its HTTP status as the code.
/// </summary>
public abstract class ApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUri;
    private readonly string _accessToken;
    private readonly ILogger _logger;

    protected ApiClient(HttpClient httpClient, string baseUri, string accessToken, ILogger logger)
    {
        _httpClient = httpClient;
        _baseUri = baseUri.TrimEnd('/');
        _accessToken = accessToken;
        _logger = logger;
    }

    protected async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null)
    {
        using var response = await SendAsync(method, path, body);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body = null)
    {
        using var request = new HttpRequestMessage(method, $"{_baseUri}/{path}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
        if (body != null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        _logger.LogDebug("{Method} {Uri}", method, request.RequestUri);
        var response = await _httpClient.SendAsync(request);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            ApiError error = null;
            try
            {
                using var json = JsonDocument.Parse(text);
                error = json.RootElement.GetProperty("error").Deserialize<ApiError>(JsonSerializerOptions.Web);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
            }

            throw new ApiException(error ?? new ApiError { Code = (int)response.StatusCode, Message = $"{(int)response.StatusCode} {response.ReasonPhrase}" });
        }
    }
}
