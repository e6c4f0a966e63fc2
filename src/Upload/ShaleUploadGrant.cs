using System;
using System.Text.Json;
using ShalePlugin.Auth;

namespace ShalePlugin.Upload;

/// <summary>
/// An opaque S3 POST grant: the URL to post to, its expiry, and the grant
/// exactly as the server sent it, which the native form builder reads.
/// </summary>
public sealed class ShaleUploadGrant
{
    /// <summary>
    /// The grant exactly as the server sent it. This string is the only thing
    /// that gets forwarded to the form builder.
    /// </summary>
    public string Json { get; }

    public string Url { get; }

    /// <summary>
    /// Null when "expires_at" is absent or unparseable. Such a grant never counts as expired, so a
    /// 403 under it is retried rather than renewed. Reaching the exact instant counts as expired.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; }

    public ShaleUploadGrant(string json, string url, DateTimeOffset? expiresAt)
    {
        Json = json;
        Url = url;
        ExpiresAt = expiresAt;
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC. The raw text is kept unchanged for the form
    /// builder.
    /// </summary>
    public static ShaleUploadGrant Parse(JsonElement element) => new(
        element.GetRawText(),
        ShaleHttpClient.GetStringOrEmpty(element, "url"),
        DateTimeOffset.TryParse(
            ShaleHttpClient.GetStringOrEmpty(element, "expires_at"),
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var expiresAt)
            ? expiresAt
            : null);

    /// <summary>
    /// True once the grant's advertised expiry has passed; a grant without an
    /// expiry never counts as expired.
    /// </summary>
    public bool HasExpired(DateTimeOffset now) => ExpiresAt.HasValue && now >= ExpiresAt.Value;
}
