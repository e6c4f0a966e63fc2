/*
 * Server calls on one asset version: create it, read it back, renew its grant, complete it with a
 * JSON file list, and set its embeds from JSON. Each returns a ShaleVersionResponse.
 */
using System.Threading.Tasks;

namespace ShalePlugin.Upload;

public interface IShaleVersionBackend
{
    Task<ShaleVersionResponse> CreateVersionAsync(string serverUrl, string token, string assetId, string versionId);

    Task<ShaleVersionResponse> GetVersionAsync(string serverUrl, string token, string assetId, string versionId);

    Task<ShaleVersionResponse> RenewGrantAsync(string serverUrl, string token, string assetId, string versionId);

    Task<ShaleVersionResponse> CompleteVersionAsync(string serverUrl, string token, string assetId, string versionId, string filesJson);

    Task<ShaleVersionResponse> SetEmbedsAsync(string serverUrl, string token, string assetId, string versionId, string embedsJson);
}
