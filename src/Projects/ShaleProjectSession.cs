/*
 * Keeps the signed-in user's current organisation, project and asset, caches the lists fetched
 * from the backend, and saves the chosen ids through the store so they can be restored later.
 * Choosing an organisation refreshes its projects, which selects a project and refreshes that
 * project's environment assets, which then selects an asset. At each level the stored id is
 * restored if it appears in the new list; otherwise the first item is chosen. Listeners follow the
 * changes through the three Changed events, and StatusMessage receives an empty string to clear it
 * or error text from the backend. Signing in triggers the whole refresh, and signing out clears
 * everything.
 */
using ShalePlugin.Auth;

namespace ShalePlugin.Projects;

public class ShaleProjectSession
{
    private static ShaleProjectSession? _instance;

    /// <summary>
    /// On first access this builds the shared session from an HTTP backend on a new HttpClient, a
    /// settings store for the plugin and the shared auth session; the public constructor lets other
    /// backends and stores be injected.
    /// </summary>
    public static ShaleProjectSession Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = new ShaleProjectSession(
                    new ShaleHttpProjectBackend(new HttpClient()),
                    new RhinoSettingsProjectStore(ShalePlugin.Instance),
                    ShaleSession.Instance);
            }

            return _instance;
        }
    }

    private readonly IShaleProjectBackend _backend;
    private readonly IShaleProjectStore _store;
    private readonly ShaleSession _authSession;

    public event Action? OrganisationsChanged;
    public event Action? ProjectsChanged;
    public event Action? AssetsChanged;
    public event Action<string>? StatusMessage;

    public ShaleOrganisation? ActiveOrganisation { get; private set; }
    public ShaleProject? ActiveProject { get; private set; }
    public ShaleAsset? ActiveAsset { get; private set; }
    public IReadOnlyList<ShaleOrganisation> CachedOrganisations { get; private set; } = Array.Empty<ShaleOrganisation>();
    public IReadOnlyList<ShaleProject> CachedProjects { get; private set; } = Array.Empty<ShaleProject>();
    public IReadOnlyList<ShaleAsset> CachedAssets { get; private set; } = Array.Empty<ShaleAsset>();

    public ShaleProjectSession(
        IShaleProjectBackend backend,
        IShaleProjectStore store,
        ShaleSession authSession)
    {
        _backend = backend;
        _store = store;
        _authSession = authSession;

        // Subscribing first and then checking IsAuthenticated means a session that is already
        // signed in is loaded at once instead of waiting for the next auth change.
        _authSession.AuthStateChanged += OnAuthStateChanged;

        if (_authSession.IsAuthenticated)
        {
            // OnAuthStateChanged is async void, so the constructor returns before the organisation
            // fetch finishes.
            OnAuthStateChanged();
        }
    }

    public async Task RefreshOrganisationsAsync()
    {
        ClearStatusMessage();

        // The null-forgiving operator means a call made while signed out throws, so this and the
        // other backend calls must only run while authenticated.
        var credentials = _authSession.Credentials!;
        var result = await _backend.GetOrganisationsAsync(credentials.ServerUrl, credentials.SessionId);

        if (!result.Success)
        {
            // On failure the cached lists and active selections are left as they were.
            StatusMessage?.Invoke(result.Error);
            return;
        }

        CachedOrganisations = result.Organisations;

        var selection = _store.Load();
        // With cached organisations [A, B] and a stored id of B, B is chosen; if the stored id is
        // empty or unknown, A is chosen.
        var nextOrg = FindRestoredOrFirst(CachedOrganisations, selection.OrganisationId, o => o.Id);
        await ApplyOrganisationSelectionAsync(nextOrg, persist: true);
    }

    public async Task SetActiveOrganisationAsync(ShaleOrganisation organisation)
    {
        ClearStatusMessage();

        var selection = _store.Load();
        // Clearing the stored project and asset first makes the cascade fall back to the first
        // project and first asset of the new organisation, instead of looking up ids from the
        // previous one.
        selection.ProjectId = string.Empty;
        selection.ProjectName = string.Empty;
        selection.AssetId = string.Empty;
        selection.AssetName = string.Empty;
        _store.Save(selection);

        await ApplyOrganisationSelectionAsync(organisation, persist: true);
    }

    public async Task SetActiveProjectAsync(ShaleProject project)
    {
        ClearStatusMessage();

        var selection = _store.Load();
        // Clearing the stored asset makes the new project start on its first asset.
        selection.AssetId = string.Empty;
        selection.AssetName = string.Empty;
        _store.Save(selection);

        await ApplyProjectSelectionAsync(project, persist: true);
    }

    /// <summary>
    /// Unlike the other setters, this one does not clear the status message and makes no backend
    /// call.
    /// </summary>
    public Task SetActiveAssetAsync(ShaleAsset asset)
    {
        ApplyAssetSelection(asset, persist: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both a missing project and a failed fetch give an empty list, and failures are not reported
    /// through StatusMessage.
    /// </summary>
    public async Task<IReadOnlyList<ShaleAsset>> GetProjectAssetsAsync(params string[] assetTypes)
    {
        if (ActiveProject == null)
        {
            return Array.Empty<ShaleAsset>();
        }

        var credentials = _authSession.Credentials!;
        var result = await _backend.GetAssetsAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            ActiveProject.Id,
            assetTypes);

        return result.Success ? result.Assets : Array.Empty<ShaleAsset>();
    }

    /// <summary>
    /// If the versions have numbers 1, 3 and 2, the embedded models of version 3 are fetched. With
    /// no versions, or a failed version fetch, the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<ShaleAsset>> GetEmbeddedModelAssetsAsync(string environmentId)
    {
        var versions = await GetAssetVersionsAsync(environmentId);
        var latest = versions
            .OrderByDescending(v => v.Number)
            .FirstOrDefault();

        if (latest == null)
        {
            return Array.Empty<ShaleAsset>();
        }

        var credentials = _authSession.Credentials!;
        var result = await _backend.GetEmbeddedModelsAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            environmentId,
            latest.Id);

        return result.Success ? result.Assets : Array.Empty<ShaleAsset>();
    }

    public async Task<ShaleAsset?> GetAssetAsync(string assetId)
    {
        var credentials = _authSession.Credentials!;
        var result = await _backend.GetAssetAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            assetId);

        return result.Success ? result.Asset : null;
    }

    public async Task<IReadOnlyList<ShaleVersion>> GetAssetVersionsAsync(string assetId)
    {
        var credentials = _authSession.Credentials!;
        var result = await _backend.GetVersionsAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            assetId);

        return result.Success ? result.Versions : Array.Empty<ShaleVersion>();
    }

    /// <summary>
    /// Errors come back in the tuple rather than through StatusMessage. On success the new project
    /// is appended locally, without a refetch, and is then made active, which clears the stored
    /// asset and loads the new project's assets.
    /// </summary>
    public async Task<(bool Success, string Error)> CreateProjectAsync(string name)
    {
        ClearStatusMessage();

        if (ActiveOrganisation == null)
        {
            return (false, "No organisation selected.");
        }

        var credentials = _authSession.Credentials!;
        var result = await _backend.CreateProjectAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            name,
            ActiveOrganisation.Id);

        if (!result.Success)
        {
            return (false, result.Error);
        }

        CachedProjects = CachedProjects.Append(result.Project).ToList();
        ProjectsChanged?.Invoke();
        await SetActiveProjectAsync(result.Project);
        return (true, string.Empty);
    }

    public async Task<(bool Success, string Error)> CreateAssetAsync(string name)
    {
        ClearStatusMessage();

        if (ActiveProject == null)
        {
            return (false, "No project selected.");
        }

        var credentials = _authSession.Credentials!;
        // The type "environment" is the same type RefreshAssetsAsync lists, so the new asset
        // belongs in CachedAssets.
        var result = await _backend.CreateAssetAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            ActiveProject.Id,
            name,
            "environment");

        if (!result.Success)
        {
            return (false, result.Error);
        }

        CachedAssets = CachedAssets.Append(result.Asset).ToList();
        AssetsChanged?.Invoke();
        await SetActiveAssetAsync(result.Asset);
        return (true, string.Empty);
    }

    /// <summary>
    /// Because this handler is async void, any exception from the refresh cascade must be caught
    /// here and shown as a status message, or it would escape to the caller's context.
    /// </summary>
    private async void OnAuthStateChanged()
    {
        try
        {
            if (_authSession.IsAuthenticated)
            {
                await RefreshOrganisationsAsync();
            }
            else
            {
                ClearAll();
            }
        }
        catch (Exception ex)
        {
            StatusMessage?.Invoke($"Failed to refresh projects: {ex.Message}");
        }
    }

    private void ClearStatusMessage()
    {
        // Listeners treat the empty string as clearing the status.
        StatusMessage?.Invoke(string.Empty);
    }

    private void ClearAll()
    {
        CachedOrganisations = Array.Empty<ShaleOrganisation>();
        CachedProjects = Array.Empty<ShaleProject>();
        CachedAssets = Array.Empty<ShaleAsset>();
        ActiveOrganisation = null;
        ActiveProject = null;
        ActiveAsset = null;
        // Clearing the store means a later sign-in restores nothing and starts from the first
        // organisation, project and asset.
        _store.Clear();
        OrganisationsChanged?.Invoke();
        ProjectsChanged?.Invoke();
        AssetsChanged?.Invoke();
    }

    /// <summary>
    /// The order here is: set, persist, notify, then cascade. OrganisationsChanged listeners
    /// therefore see the new organisation while the project and asset lists still belong to the
    /// previous one.
    /// </summary>
    private async Task ApplyOrganisationSelectionAsync(ShaleOrganisation? organisation, bool persist)
    {
        ActiveOrganisation = organisation;

        if (persist)
        {
            var selection = _store.Load();
            selection.OrganisationId = organisation?.Id ?? string.Empty;
            selection.OrganisationName = organisation?.Name ?? string.Empty;
            _store.Save(selection);
        }

        OrganisationsChanged?.Invoke();
        await RefreshProjectsAsync();
    }

    private async Task RefreshProjectsAsync()
    {
        // With no organisation, for example after an empty organisation list, everything below it
        // is emptied. It is passed with persist false so the stored project and asset ids survive.
        if (ActiveOrganisation == null)
        {
            CachedProjects = Array.Empty<ShaleProject>();
            ProjectsChanged?.Invoke();
            await ApplyProjectSelectionAsync(null, persist: false);
            return;
        }

        var credentials = _authSession.Credentials!;
        var result = await _backend.GetProjectsAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            ActiveOrganisation.Id);

        if (!result.Success)
        {
            StatusMessage?.Invoke(result.Error);
            // The previous organisation's projects and assets are dropped, as with no organisation;
            // the stored choices stay untouched.
            CachedProjects = Array.Empty<ShaleProject>();
            ProjectsChanged?.Invoke();
            await ApplyProjectSelectionAsync(null, persist: false);
            return;
        }

        CachedProjects = result.Projects;

        var selection = _store.Load();
        var nextProject = FindRestoredOrFirst(CachedProjects, selection.ProjectId, p => p.Id);
        // Persisting writes back the project actually chosen, so a stale stored id is replaced by
        // the first project's id.
        await ApplyProjectSelectionAsync(nextProject, persist: true);
    }

    /// <summary>
    /// This is the same set, persist, notify, then cascade order as the organisation level, one
    /// step lower.
    /// </summary>
    private async Task ApplyProjectSelectionAsync(ShaleProject? project, bool persist)
    {
        ActiveProject = project;

        if (persist)
        {
            var selection = _store.Load();
            selection.ProjectId = project?.Id ?? string.Empty;
            selection.ProjectName = project?.Name ?? string.Empty;
            _store.Save(selection);
        }

        ProjectsChanged?.Invoke();
        await RefreshAssetsAsync();
    }

    private async Task RefreshAssetsAsync()
    {
        if (ActiveProject == null)
        {
            CachedAssets = Array.Empty<ShaleAsset>();
            AssetsChanged?.Invoke();
            ApplyAssetSelection(null, persist: false);
            return;
        }

        var credentials = _authSession.Credentials!;
        var result = await _backend.GetAssetsAsync(
            credentials.ServerUrl,
            credentials.SessionId,
            ActiveProject.Id,
            "environment");

        // Unlike the project-level failure, this keeps the previous CachedAssets and ActiveAsset,
        // raises no AssetsChanged, and leaves the stored asset id unchanged.
        if (!result.Success)
        {
            StatusMessage?.Invoke(result.Error);
            return;
        }

        CachedAssets = result.Assets;

        var selection = _store.Load();
        var nextAsset = FindRestoredOrFirst(CachedAssets, selection.AssetId, a => a.Id);
        ApplyAssetSelection(nextAsset, persist: true);
    }

    /// <summary>
    /// This ends the cascade and is synchronous, since selecting an asset loads nothing further.
    /// </summary>
    private void ApplyAssetSelection(ShaleAsset? asset, bool persist)
    {
        ActiveAsset = asset;

        if (persist)
        {
            var selection = _store.Load();
            selection.AssetId = asset?.Id ?? string.Empty;
            selection.AssetName = asset?.Name ?? string.Empty;
            _store.Save(selection);
        }

        AssetsChanged?.Invoke();
    }

    /// <summary>
    /// For items with ids [a, b, c], a wanted id of "b" returns b, while "z", null or an empty
    /// string returns a. An empty list returns null. Ids are compared with string ==, which is
    /// ordinal and case-sensitive.
    /// </summary>
    private static T? FindRestoredOrFirst<T>(
        IReadOnlyList<T> items,
        string? wantedId,
        Func<T, string> getId)
        where T : class
    {
        if (!string.IsNullOrEmpty(wantedId))
        {
            // The { } pattern separates a real match from FirstOrDefault's null, so a miss falls
            // through to the first item.
            if (items.FirstOrDefault(item => getId(item) == wantedId) is { } restored)
            {
                return restored;
            }
        }

        return items.FirstOrDefault();
    }
}
