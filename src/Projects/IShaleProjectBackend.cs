/*
 * Server operations on the organisation, project and asset hierarchy. Each list call takes the id
 * of the level above. GetAssetsAsync takes any number of asset types as params, and
 * GetEmbeddedModelsAsync looks up the assets for one environment version. The two create calls add
 * a project to an organisation and an asset of a given type to a project.
 */
using System.Threading.Tasks;

namespace ShalePlugin.Projects
{
    public interface IShaleProjectBackend
    {
        Task<ShaleOrganisationsResult> GetOrganisationsAsync(string serverUrl, string token);

        Task<ShaleProjectsResult> GetProjectsAsync(string serverUrl, string token, string organisationId);

        Task<ShaleAssetsResult> GetAssetsAsync(string serverUrl, string token, string projectId, params string[] assetTypes);

        Task<ShaleAssetResult> GetAssetAsync(string serverUrl, string token, string assetId);

        Task<ShaleVersionsResult> GetVersionsAsync(string serverUrl, string token, string assetId);

        Task<ShaleAssetsResult> GetEmbeddedModelsAsync(string serverUrl, string token, string environmentId, string versionId);

        Task<ShaleCreateProjectResult> CreateProjectAsync(string serverUrl, string token, string name, string organisationId);

        Task<ShaleCreateAssetResult> CreateAssetAsync(string serverUrl, string token, string projectId, string name, string assetType);
    }
}
