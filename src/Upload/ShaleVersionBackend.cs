/*
 * Talks to the version endpoints of the Shale API. Each public method sends one request through
 * ShaleHttpClient under the shale prefix and hands the status and body to Read. Read maps failures
 * to messages and parses the JSON body with a lambda specific to the endpoint.
 * ShaleVersionResponse carries the outcome, and which of Version and Grant are set depends on the
 * endpoint.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ShalePlugin.Auth;
using ShalePlugin.Core;
using ShalePlugin.Projects;

namespace ShalePlugin.Upload;

/// <summary>
/// Result of a version-backend request: the version, the grant, or an error.
/// Either part may be absent depending on the endpoint — create returns both.
/// </summary>
public sealed class ShaleVersionResponse
{
    public bool Success { get; }
    public int StatusCode { get; }
    public string Error { get; }
    public ShaleVersion? Version { get; }
    public ShaleUploadGrant? Grant { get; }

    private ShaleVersionResponse(
        bool success,
        int statusCode,
        string error,
        ShaleVersion? version,
        ShaleUploadGrant? grant)
    {
        Success = success;
        StatusCode = statusCode;
        Error = error;
        Version = version;
        Grant = grant;
    }

    /// <summary>
    /// Ok records status 200 whatever success code the server actually sent.
    /// </summary>
    public static ShaleVersionResponse Ok(ShaleVersion? version, ShaleUploadGrant? grant = null)
        => new(true, 200, string.Empty, version, grant);

    public static ShaleVersionResponse Fail(int statusCode, string error)
        => new(false, statusCode, error, null, null);
}

/// <summary>
/// <see cref="IShaleVersionBackend"/> over the live Shale API, under the
/// `shale` path prefix.
/// </summary>
public class ShaleHttpVersionBackend : IShaleVersionBackend
{
    private const string PathPrefix = "shale";
    private const string UnauthorizedMessage = "Session expired. Please sign in again.";

    private readonly ShaleHttpClient _httpClient;

    public ShaleHttpVersionBackend(HttpClient httpClient)
    {
        // Every request goes through this wrapper around the given HttpClient.
        _httpClient = new ShaleHttpClient(httpClient);
    }

    public async Task<ShaleVersionResponse> CreateVersionAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId)
    {
        // The version id is chosen by the caller and sent as the body's id field.
        var body = JsonSerializer.Serialize(new { id = versionId });
        var response = await SendAsync(HttpMethod.Post, serverUrl, $"assets/{assetId}/versions", body, token);

        // Create expects both a version and an upload object; if either is missing, GetProperty
        // throws inside the lambda and Read turns that into an unexpected-response failure.
        return Read(response, root => ShaleVersionResponse.Ok(
            ShaleVersion.Parse(root.GetProperty("version")),
            ShaleUploadGrant.Parse(root.GetProperty("upload"))));
    }

    public async Task<ShaleVersionResponse> GetVersionAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId)
    {
        var response = await SendAsync(
            HttpMethod.Get, serverUrl, $"assets/{assetId}/versions/{versionId}", null, token);

        // Here the whole body is the version object, unlike create, where it is nested under
        // version.
        return Read(response, root => ShaleVersionResponse.Ok(ShaleVersion.Parse(root)));
    }

    public async Task<ShaleVersionResponse> RenewGrantAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId)
    {
        var response = await SendAsync(
            HttpMethod.Post, serverUrl, $"assets/{assetId}/versions/{versionId}/uploads", null, token);

        // The renewal body is the grant itself, so the response carries no version.
        return Read(response, root => ShaleVersionResponse.Ok(null, ShaleUploadGrant.Parse(root)));
    }

    public async Task<ShaleVersionResponse> CompleteVersionAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        string filesJson)
    {
        // filesJson is sent unchanged as the request body.
        var response = await SendAsync(
            HttpMethod.Post, serverUrl, $"assets/{assetId}/versions/{versionId}/complete", filesJson, token);

        return Read(response, root => ShaleVersionResponse.Ok(ShaleVersion.Parse(root)));
    }

    public async Task<ShaleVersionResponse> SetEmbedsAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        string embedsJson)
    {
        var response = await SendAsync(
            HttpMethod.Put, serverUrl, $"assets/{assetId}/versions/{versionId}/embeds", embedsJson, token);

        // Nothing is read from the reply, but Read still parses it as JSON, so an empty or
        // non-JSON success body becomes a failure.
        return Read(response, _ => ShaleVersionResponse.Ok(null, null));
    }

    private static ShaleVersionResponse Read(
        (bool Success, int StatusCode, string Body) response,
        Func<JsonElement, ShaleVersionResponse> parse)
    {
        if (!response.Success)
        {
            // A 400 with a body surfaces the server's text; for example, a 400 with body bad id
            // yields The server refused the version: bad id. A 400 with an empty body, or any
            // other status, goes to MapError with the session-expired text.
            var message = response.StatusCode == 400 && !string.IsNullOrEmpty(response.Body)
                ? "The server refused the version: " + response.Body
                : ShaleHttpClient.MapError(response.StatusCode, UnauthorizedMessage);
            return ShaleVersionResponse.Fail(response.StatusCode, message);
        }

        try
        {
            // The document is disposed once parse returns, so the lambdas must build their results
            // from it before then.
            using var doc = JsonDocument.Parse(response.Body);
            return parse(doc.RootElement);
        }
        catch (Exception)
        {
            // Any exception raised while parsing becomes a failure that keeps the original status
            // code.
            return ShaleVersionResponse.Fail(response.StatusCode, "Unexpected response from server.");
        }
    }

    private Task<(bool Success, int StatusCode, string Body)> SendAsync(
        HttpMethod method,
        string serverUrl,
        string endpoint,
        string? body,
        string authToken) => _httpClient.SendAsync(method, serverUrl, PathPrefix, endpoint, body, authToken);
}
