using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ShalePlugin.Auth;

namespace ShalePlugin.Projects
{
    // HTTP project backend: authenticates as the signed-in user. Its organisations call
    // lists the user's organisation memberships from `GET shale/me`. Lists paginate, so
    // every list endpoint is read fully through the shared page reader.
    public class ShaleHttpProjectBackend : IShaleProjectBackend
    {
        /// <summary>
        /// Sent with every request, in front of each relative endpoint.
        /// </summary>
        private const string PathPrefix = "shale";
        private const string UnauthorizedMessage = "Session expired. Please sign in again.";

        private readonly ShaleHttpClient _httpClient;

        public ShaleHttpProjectBackend(HttpClient httpClient)
        {
            _httpClient = new ShaleHttpClient(httpClient);
        }

        public async Task<ShaleOrganisationsResult> GetOrganisationsAsync(string serverUrl, string token)
        {
            (bool ok, int statusCode, string body) = await SendAsync(HttpMethod.Get, serverUrl, "me", null, token);
            if (!ok)
            {
                return ShaleOrganisationsResult.Fail(MapError(statusCode));
            }

            try
            {
                // A missing `organisations` array or malformed JSON throws inside the parser and
                // becomes the generic message.
                return ShaleOrganisationsResult.Ok(ParseMembershipOrganisations(body));
            }
            catch (Exception)
            {
                return ShaleOrganisationsResult.Fail("Unexpected response from server.");
            }
        }

        public async Task<ShaleProjectsResult> GetProjectsAsync(string serverUrl, string token, string organisationId)
        {
            (bool ok, int statusCode, IReadOnlyList<JsonElement> items) = await GetAllPagesAsync(serverUrl, token, $"organisations/{organisationId}/projects?status=open");
            if (!ok)
            {
                return ShaleProjectsResult.Fail(MapListError(statusCode));
            }

            return ShaleProjectsResult.Ok(items.Select(ParseProject).ToList());
        }

        public async Task<ShaleAssetsResult> GetAssetsAsync(string serverUrl, string token, string projectId, params string[] assetTypes)
        {
            (bool ok, int statusCode, IReadOnlyList<JsonElement> items) = await GetAllPagesAsync(serverUrl, token, AssetsEndpoint(projectId, assetTypes));
            if (!ok)
            {
                return ShaleAssetsResult.Fail(MapListError(statusCode));
            }

            // Archived assets are dropped here, after all pages are read, not by the server query.
            return ShaleAssetsResult.Ok(
                items
                    .Where(element => ShaleHttpClient.GetStringOrEmpty(element, "status") != "archived")
                    .Select(ParseAssetSummary)
                    .ToList());
        }

        public async Task<ShaleAssetResult> GetAssetAsync(string serverUrl, string token, string assetId)
        {
            (bool ok, int statusCode, string body) = await SendAsync(HttpMethod.Get, serverUrl, $"assets/{assetId}", null, token);
            if (!ok)
            {
                return ShaleAssetResult.Fail(MapError(statusCode));
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(body))
                {
                    return ShaleAssetResult.Ok(ParseAssetDetail(document.RootElement));
                }
            }
            catch (Exception)
            {
                return ShaleAssetResult.Fail("Unexpected response from server.");
            }
        }

        // `state=complete`: only completed versions are listed.
        public async Task<ShaleVersionsResult> GetVersionsAsync(string serverUrl, string token, string assetId)
        {
            (bool ok, int statusCode, IReadOnlyList<JsonElement> items) = await GetAllPagesAsync(serverUrl, token, $"assets/{assetId}/versions?state=complete");
            if (!ok)
            {
                return ShaleVersionsResult.Fail(MapListError(statusCode));
            }

            return ShaleVersionsResult.Ok(items.Select(ShaleVersion.Parse).ToList());
        }

        public async Task<ShaleAssetsResult> GetEmbeddedModelsAsync(string serverUrl, string token, string environmentId, string versionId)
        {
            (bool ok, int statusCode, string body) = await SendAsync(HttpMethod.Get, serverUrl, $"assets/{environmentId}/versions/{versionId}/embeds", null, token);
            if (!ok)
            {
                return ShaleAssetsResult.Fail(MapError(statusCode));
            }

            try
            {
                return ShaleAssetsResult.Ok(ParseEmbeddedModels(body));
            }
            catch (Exception)
            {
                return ShaleAssetsResult.Fail("Unexpected response from server.");
            }
        }

        // Lists one project's assets, optionally narrowed by repeated `type` query parameters
        // to any of the given kinds. Omitting them returns every type.
        public static string AssetsEndpoint(string projectId, IEnumerable<string> assetTypes)
        {
            // For ("model", "environment") this gives
            // "projects/p1/assets?type=model&type=environment". No types gives no query string.
            string typeFilter = string.Join("&", assetTypes.Select(type => "type=" + Uri.EscapeDataString(type)));
            return string.IsNullOrEmpty(typeFilter)
                ? $"projects/{projectId}/assets"
                : $"projects/{projectId}/assets?{typeFilter}";
        }

        // Creates a project under an organisation with a CLIENT-PROVIDED id, so a POST whose
        // response was lost or that reports a conflict can be verified: such an outcome is
        // resolved with `GET projects/{id}` under that same client-provided id — an existing
        // record means the POST landed.
        public async Task<ShaleCreateProjectResult> CreateProjectAsync(string serverUrl, string token, string name, string organisationId)
        {
            // The id is fixed before the POST so the follow-up GET can look up the same record.
            string projectId = Guid.NewGuid().ToString();
            string body = JsonSerializer.Serialize(new { id = projectId, name });

            (bool ok, int statusCode, string responseBody) = await SendAsync(HttpMethod.Post, serverUrl, $"organisations/{organisationId}/projects", body, token);
            // The GET's status and body replace the POST's. A 404 there means the create did not
            // land and becomes an ordinary error. A 200 body is parsed as the created project.
            if (!ok && TakenOrUnanswered(statusCode))
            {
                (ok, statusCode, responseBody) = await SendAsync(HttpMethod.Get, serverUrl, $"projects/{projectId}", null, token);
            }

            if (!ok)
            {
                return ShaleCreateProjectResult.Fail(MapError(statusCode));
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(responseBody))
                {
                    return ShaleCreateProjectResult.Ok(ParseProject(document.RootElement));
                }
            }
            catch (Exception)
            {
                return ShaleCreateProjectResult.Fail("Unexpected response from server.");
            }
        }

        // Creates an asset under a project with a CLIENT-PROVIDED id and a type; a conflict or
        // unanswered outcome is resolved with `GET assets/{id}`.
        public async Task<ShaleCreateAssetResult> CreateAssetAsync(string serverUrl, string token, string projectId, string name, string assetType)
        {
            string assetId = Guid.NewGuid().ToString();
            // The anonymous type's property names serialize as written, giving the body keys `id`,
            // `name` and `type`.
            string body = JsonSerializer.Serialize(new { id = assetId, name, type = assetType });

            (bool ok, int statusCode, string responseBody) = await SendAsync(HttpMethod.Post, serverUrl, $"projects/{projectId}/assets", body, token);
            // Same follow-up as for projects. The GET body is an asset detail, so it is parsed
            // with ParseAssetDetail either way.
            if (!ok && TakenOrUnanswered(statusCode))
            {
                (ok, statusCode, responseBody) = await SendAsync(HttpMethod.Get, serverUrl, $"assets/{assetId}", null, token);
            }

            if (!ok)
            {
                return ShaleCreateAssetResult.Fail(MapError(statusCode));
            }

            try
            {
                using (JsonDocument document = JsonDocument.Parse(responseBody))
                {
                    return ShaleCreateAssetResult.Ok(ParseAssetDetail(document.RootElement));
                }
            }
            catch (Exception)
            {
                return ShaleCreateAssetResult.Fail("Unexpected response from server.");
            }
        }

        // A POST's outcomes to disambiguate via a GET of the client-provided id:
        // 409 (already taken — the classic lost-response resend) and 0 (transport failure,
        // the original call's fate unknown). Both reduce to one question — does the
        // record exist now?
        public static bool TakenOrUnanswered(int statusCode)
        {
            return statusCode == 409 || statusCode == 0;
        }

        // Projects the user's membership-based organisations from `GET shale/me` so the
        // picker shows each name from the same response.
        public static List<ShaleOrganisation> ParseMembershipOrganisations(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                // GetProperty throws when `organisations` is missing. Duplicate ids keep their
                // first entry and its name, in response order.
                JsonElement organisations = document.RootElement.GetProperty("organisations");
                return organisations.EnumerateArray()
                    .Select(element => new ShaleOrganisation
                    {
                        Id = ShaleHttpClient.GetStringOrEmpty(element, "id"),
                        Name = ShaleHttpClient.GetStringOrEmpty(element, "name"),
                    })
                    .GroupBy(organisation => organisation.Id)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        public static ShaleProject ParseProject(JsonElement element)
        {
            return new ShaleProject
            {
                Id = ShaleHttpClient.GetStringOrEmpty(element, "id"),
                Name = ShaleHttpClient.GetStringOrEmpty(element, "name"),
                OrganisationId = ShaleHttpClient.GetStringOrEmpty(element, "organisation_id"),
            };
        }

        // An asset summary element. The project id comes from the nested `project` object;
        // `thumbnail` is organisation-qualified (`{org}/{...}`), so it is translated into the
        // organisation-relative storage path the thumbnail fetch expects.
        public static ShaleAsset ParseAssetSummary(JsonElement element)
        {
            // Read first because the thumbnail path below is translated against it.
            string organisationId = ShaleHttpClient.GetStringOrEmpty(element, "organisation_id");
            return new ShaleAsset
            {
                Id = ShaleHttpClient.GetStringOrEmpty(element, "id"),
                Name = ShaleHttpClient.GetStringOrEmpty(element, "name"),
                OrganisationId = organisationId,
                ProjectId = element.TryGetProperty("project", out JsonElement project) && project.ValueKind == JsonValueKind.Object
                    ? ShaleHttpClient.GetStringOrEmpty(project, "id")
                    : string.Empty,
                AssetType = ShaleHttpClient.GetStringOrEmpty(element, "asset_type"),
                Status = ShaleHttpClient.GetStringOrEmpty(element, "status"),
                DateCreated = ShaleHttpClient.GetStringOrEmpty(element, "date_created"),
                DateModified = ShaleHttpClient.GetStringOrEmpty(element, "date_modified"),
                LatestVersion = ShaleHttpClient.GetIntOrDefault(element, "version", 0),
                ThumbnailPath = ToOrganisationPath(ShaleHttpClient.GetStringOrEmpty(element, "thumbnail"), organisationId),
            };
        }

        // An asset detail element: starts from its `summary` object when present, then takes
        // the top-level fields.
        public static ShaleAsset ParseAssetDetail(JsonElement element)
        {
            // The top-level fields below overwrite the summary's values, and a missing top-level
            // field sets an empty string. LatestVersion, DateModified and ThumbnailPath keep the
            // summary's values. The thumbnail path is resolved against the summary's organisation
            // id.
            ShaleAsset asset = element.TryGetProperty("summary", out JsonElement summary) && summary.ValueKind == JsonValueKind.Object
                ? ParseAssetSummary(summary)
                : new ShaleAsset();
            asset.Id = ShaleHttpClient.GetStringOrEmpty(element, "id");
            asset.Name = ShaleHttpClient.GetStringOrEmpty(element, "name");
            asset.OrganisationId = ShaleHttpClient.GetStringOrEmpty(element, "organisation_id");
            asset.ProjectId = ShaleHttpClient.GetStringOrEmpty(element, "project_id");
            asset.AssetType = ShaleHttpClient.GetStringOrEmpty(element, "asset_type");
            asset.Status = ShaleHttpClient.GetStringOrEmpty(element, "status");
            asset.DateCreated = ShaleHttpClient.GetStringOrEmpty(element, "date_created");
            return asset;
        }

        // The embedded models of one environment version. Each embed's `model` is the model
        // asset itself; only models in the `live` state are kept, de-duplicated by id.
        public static List<ShaleAsset> ParseEmbeddedModels(string json)
        {
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                return document.RootElement.EnumerateArray()
                    .Select(embed => embed.TryGetProperty("model", out JsonElement model) ? model : default)
                    .Where(model => model.ValueKind == JsonValueKind.Object && ShaleHttpClient.GetStringOrEmpty(model, "state") == "live")
                    .Select(ParseAssetSummary)
                    .GroupBy(asset => asset.Id)
                    .Select(group => group.First())
                    .ToList();
            }
        }

        // Translates an organisation-qualified storage path (`{orgId}/{...}`) into the
        // organisation-relative form (`{...}`). Empty when the path does not start with the
        // asset's own organisation id.
        public static string ToOrganisationPath(string storagePath, string organisationId)
        {
            // ("org1/thumbs/a.png", "org1") gives "thumbs/a.png". ("org2/x", "org1") gives "".
            string organisationRoot = organisationId + "/";
            // The empty-id check is needed because the root would then be "/", and any path
            // starting with "/" would pass.
            if (string.IsNullOrEmpty(organisationId) || !storagePath.StartsWith(organisationRoot, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            return storagePath.Substring(organisationRoot.Length);
        }

        private Task<(bool ok, int statusCode, string body)> SendAsync(HttpMethod method, string serverUrl, string endpoint, string body, string authToken)
        {
            return _httpClient.SendAsync(method, serverUrl, PathPrefix, endpoint, body, authToken);
        }

        private Task<(bool ok, int statusCode, IReadOnlyList<JsonElement> items)> GetAllPagesAsync(string serverUrl, string token, string endpoint)
        {
            return ShalePages.GetAllAsync(pageEndpoint => SendAsync(HttpMethod.Get, serverUrl, pageEndpoint, null, token), endpoint);
        }

        private static string MapError(int statusCode)
        {
            return ShaleHttpClient.MapError(statusCode, UnauthorizedMessage);
        }

        private static string MapListError(int statusCode)
        {
            // A negative code is not an HTTP status, so it gets the generic message instead of the
            // status mapping.
            return statusCode >= 0 ? MapError(statusCode) : "Unexpected response from server.";
        }
    }
}
