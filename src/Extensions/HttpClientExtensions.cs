/*
 * Sends JSON bodies with HttpClient and reads JSON responses back. Some overloads attach the
 * signed-in user's access token from the current HttpContext as a Bearer header.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace FENREZA.Licensing.Agent.Extensions;

public static class HttpClientExtensions
{
    public static Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, string url, T data)
    {
        // Serializes with Global.DefaultJsonSerializerOptions, while ReadAsJsonAsync below
        // deserializes with the default options.
        var dataAsString = JsonSerializer.Serialize(data, Global.DefaultJsonSerializerOptions);
        var content = new StringContent(dataAsString);

        // Replaces StringContent's default text/plain media type and drops its charset parameter
        // along with it.
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        return httpClient.PostAsync(url, content);
    }

    /// <summary>
    /// The token comes from the current request's authentication properties. The request message is
    /// disposed once SendAsync returns, and the caller owns and must dispose the returned response.
    /// </summary>
    public static async Task<HttpResponseMessage> PostAsJsonAsync<T>(this HttpClient httpClient, HttpContext context, string url, T data)
    {
        var dataAsString = JsonSerializer.Serialize(data, Global.DefaultJsonSerializerOptions);
        var content = new StringContent(dataAsString);

        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        var requestMessage = new HttpRequestMessage(HttpMethod.Post, url);

        try
        {
            var accessToken = await context.GetTokenAsync("access_token");

            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            requestMessage.Content = content;

            return await httpClient.SendAsync(requestMessage);
        }
        finally
        {
            // Disposing the request message also disposes the content attached to it.
            requestMessage?.Dispose();
        }
    }

    /// <summary>
    /// Same flow as the context-aware PostAsJsonAsync, but it sends a PATCH request.
    /// </summary>
    public static async Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient httpClient, HttpContext context, string url, T data)
    {
        var dataAsString = JsonSerializer.Serialize(data, Global.DefaultJsonSerializerOptions);
        var content = new StringContent(dataAsString);

        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        var requestMessage = new HttpRequestMessage(HttpMethod.Patch, url);

        try
        {
            var accessToken = await context.GetTokenAsync("access_token");

            requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            requestMessage.Content = content;

            return await httpClient.SendAsync(requestMessage);
        }
        finally
        {
            requestMessage?.Dispose();
        }
    }

    /// <summary>
    /// Reads the whole body as a string first; a literal "null" body yields default, and an empty
    /// or malformed body throws JsonException.
    /// </summary>
    public static async Task<T?> ReadAsJsonAsync<T>(this HttpContent content)
    {
        var json = await content.ReadAsStringAsync();
        return JsonSerializer.Deserialize<T>(json);
    }
}
