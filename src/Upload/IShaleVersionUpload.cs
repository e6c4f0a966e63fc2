/*
 * Uploads a version's named byte files together with their ShaleVersionFiles description under a
 * cancellation token. A separate call records an environment version's embeds from scene-graph and
 * tags JSON.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ShalePlugin.Upload;

public interface IShaleVersionUpload
{
    Task<ShaleVersionUploadResult> UploadAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        IReadOnlyList<(string Name, byte[] Content)> files,
        ShaleVersionFiles versionFiles,
        CancellationToken cancellationToken);

    /// <summary>Null on success, else the error text.</summary>
    Task<string?> SetEmbedsAsync(
        string serverUrl,
        string token,
        string environmentId,
        string versionId,
        string sceneGraphJson,
        string tagsJson);
}
