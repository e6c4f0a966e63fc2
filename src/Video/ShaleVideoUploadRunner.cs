using ShalePlugin.Core;
using ShalePlugin.Projects;
using ShalePlugin.Upload;

namespace ShalePlugin.Video;

/// <summary>
/// Either Success with an AssetId, or failure with an Error. The factories leave the other field
/// null.
/// </summary>
public sealed class ShaleVideoUploadResult
{
    public bool Success { get; }
    public string Error { get; }
    public string AssetId { get; }

    private ShaleVideoUploadResult(bool success, string error, string assetId)
    {
        Success = success;
        Error = error;
        AssetId = assetId;
    }

    public static ShaleVideoUploadResult Ok(string assetId) => new(true, null, assetId);
    public static ShaleVideoUploadResult Fail(string error) => new(false, error, null);
}

/// <summary>
/// Uploads a rendered clip as a new version of a 'video' asset in the connected project, creating
/// the asset if the project doesn't already have one of that name. Rhino-free: reading the files
/// off disk is an injected function.
/// </summary>
public class ShaleVideoUploadRunner
{
    public const string Extension = "mp4";

    private readonly IShaleProjectBackend _backend;
    private readonly IShaleVersionUpload _versionUpload;
    private readonly Func<string, byte[]> _readAllBytes;
    private const int MaxAttempts = 3;

    public ShaleVideoUploadRunner(
        IShaleProjectBackend backend,
        IShaleVersionUpload versionUpload,
        Func<string, byte[]> readAllBytes)
    {
        _backend = backend;
        _versionUpload = versionUpload;
        _readAllBytes = readAllBytes;
    }

    public async Task<ShaleVideoUploadResult> UploadAsync(
        string videoPath, string thumbnailPath, string outputName,
        string serverUrl, string token, string projectId)
    {
        byte[] videoBytes = _readAllBytes(videoPath);
        // The clip's hash names both uploaded files, so the mp4 and its thumbnail share one
        // prefix.
        string contentHash = ShaleHash.ContentHash(videoBytes);

        // Only resolving the asset is retried, up to MaxAttempts (3) attempts in all. The file
        // upload below runs once.
        string assetId = await RetryAsync(() => ResolveAssetIdAsync(serverUrl, token, projectId, outputName));
        if (assetId == null)
        {
            return ShaleVideoUploadResult.Fail($"Could not create the '{outputName}' video asset on Shale.");
        }

        string mp4FileName = contentHash + ".mp4";
        List<(string FileName, byte[] Bytes)> files = new()
        {
            (mp4FileName, videoBytes)
        };

        string thumbnailFileName = null;
        if (!string.IsNullOrEmpty(thumbnailPath))
        {
            thumbnailFileName = contentHash + "_thumb.jpg";
            // Read only when a path is given. Otherwise the version carries just the clip and a
            // null thumbnail name.
            files.Add((thumbnailFileName, _readAllBytes(thumbnailPath)));
        }

        ShaleVersionUploadResult upload = await _versionUpload.UploadAsync(
            serverUrl, token, assetId,
            Guid.NewGuid().ToString(),
            files,
            ShaleVersionFiles.Video(mp4FileName, thumbnailFileName, contentHash),
            CancellationToken.None);

        return upload.Success
            ? ShaleVideoUploadResult.Ok(assetId)
            : ShaleVideoUploadResult.Fail($"Failed to upload '{outputName}' to Shale: {upload.Error}");
    }

    /// <summary>
    /// Finds the project's existing 'video' asset with this exact name, or creates one if there
    /// isn't.
    /// </summary>
    private async Task<string> ResolveAssetIdAsync(
        string serverUrl, string token, string projectId, string outputName)
    {
        ShaleAssetsResult assets = await _backend.GetAssetsAsync(serverUrl, token, projectId, new[] { "video" });
        if (!assets.Success)
        {
            return null;
        }

        // Names must match exactly, case included. If several assets match, the first listed wins.
        ShaleAsset existing = assets.Assets.FirstOrDefault(a => a.Name == outputName);
        if (existing != null)
        {
            return existing.Id;
        }

        ShaleCreateAssetResult created = await _backend.CreateAssetAsync(
            serverUrl, token, projectId, outputName, "video");
        // A failed listing or a failed creation both come back as null, which RetryAsync treats as
        // a reason to try again.
        return created.Success ? created.Asset.Id : null;
    }

    private static async Task<string> RetryAsync(Func<Task<string>> action)
    {
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Attempts run back to back with no delay. Exceptions aren't caught, so a throwing
            // call ends the upload without further attempts.
            string result = await action();
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
