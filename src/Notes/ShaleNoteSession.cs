using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ShalePlugin.Auth;
using ShalePlugin.Projects;

namespace ShalePlugin.Notes;

/// <summary>
/// Fetches notes for the active asset and its project's models and images, groups them for the
/// panel (cameras by <c>node_id</c>, models by <c>scene_object_name</c>, images by asset) and
/// filters them client-side: resolved notes are hidden unless requested, and the notes can be
/// narrowed to those assigned to the current user or matching a search query.
/// </summary>
public class ShaleNoteSession
{
    private static ShaleNoteSession? _instance;

    public static ShaleNoteSession Instance
        => _instance ??= new ShaleNoteSession(new ShaleHttpNoteBackend(new System.Net.Http.HttpClient()),
            ShaleSession.Instance, ShaleProjectSession.Instance);

    private readonly IShaleNoteBackend _backend;
    private readonly ShaleSession _authSession;
    private readonly ShaleProjectSession _projectSession;

    // Every refresh (user-triggered, after an edit and on an asset switch) builds its notes list
    // from awaits and only publishes it through CachedNotes at the end. Without a marker two of
    // those refreshes overlap at their awaits and the one that started first publishes last,
    // overwriting fresher data with the older snapshot. Each refresh takes a generation number,
    // stale ones simply stop, and NotesChanged keeps firing freely on top.
    private int _refreshGeneration;

    // The asset whose notes are already in CachedNotes. CachedNotes spans the active asset and
    // its project's models, so a repeat AssetsChanged for the same asset (repeated model list
    // fetches, spinner cycles) must not clear the notes and refetch them all.
    private string? _refreshedAssetId;

    public IReadOnlyList<ShaleNote> CachedNotes { get; private set; } = Array.Empty<ShaleNote>();
    public bool ShowResolved { get; private set; }
    public bool AssignedToMeOnly { get; private set; }
    public string SearchQuery { get; private set; } = string.Empty;

    public event Action? NotesChanged;
    public event Action<string>? StatusMessage;

    private readonly Dictionary<string, IReadOnlyList<ShaleNoteComment>> _replies = new();

    public ShaleNoteSession(IShaleNoteBackend backend, ShaleSession authSession, ShaleProjectSession projectSession)
    {
        _backend = backend;
        _authSession = authSession;
        _projectSession = projectSession;
        // If an asset is already active, a refresh starts from the constructor without being
        // awaited.
        _projectSession.AssetsChanged += OnActiveAssetChanged;
        _authSession.AuthStateChanged += OnAuthStateChanged;
        if (_projectSession.ActiveAsset != null) OnActiveAssetChanged();
    }

    /// Fetches notes for the active asset and for the project's embedded models and images,
    /// whose notes the panel shows too. A failed fetch of the active asset's notes reports the
    /// reason and leaves the asset to be refetched on the next change.
    public async Task RefreshAsync()
    {
        // The status line is cleared at the start of every refresh, including those run after an
        // edit.
        StatusMessage?.Invoke(string.Empty);
        // The generation is taken before the first await. A later refresh therefore always holds a
        // higher number.
        var generation = ++_refreshGeneration;
        var asset = _projectSession.ActiveAsset;
        if (asset == null)
        {
            // Clearing also counts as the newest refresh, so an older refresh still in flight
            // drops its result.
            ClearNotes();
            return;
        }

        // This is set before the fetch, so an AssetsChanged for the same asset during the await
        // does not start a second refresh.
        var switchedAsset = asset.Id != _refreshedAssetId;
        _refreshedAssetId = asset.Id;

        var credentials = _authSession.Credentials;
        var assetResult = await _backend.FetchNotesAsync(credentials.ServerUrl, credentials.SessionId, asset.Id);
        if (!assetResult.Success)
        {
            // A failed fetch must retry instead of pretending the notes are in place, and the notes
            // of the asset switched from are not shown as this one's.
            if (generation == _refreshGeneration) _refreshedAssetId = null;
            if (generation == _refreshGeneration && switchedAsset) ClearNotes();
            StatusMessage?.Invoke(assetResult.Error);
            return;
        }

        var notes = new List<ShaleNote>(assetResult.Notes);
        // "Your note is up to date" means up to date with this asset, which may differ from the
        // global latest if the asset is published.
        foreach (var note in notes) note.AssetLatestVersion = asset.LatestVersion;

        // Model and image assets are fetched together. The combined list keeps models first, then
        // images.
        var projectAssetLists = await Task.WhenAll(
            _projectSession.GetEmbeddedModelAssetsAsync(asset.Id),
            _projectSession.GetProjectAssetsAsync("image"));
        var otherAssets = projectAssetLists.SelectMany(list => list).ToList();
        var results = await Task.WhenAll(
            otherAssets.Select(other =>
                _backend.FetchNotesAsync(credentials.ServerUrl, credentials.SessionId, other.Id)));
        for (var i = 0; i < otherAssets.Count; i++)
        {
            // A failed fetch for another asset is skipped silently. Only a failure on the active
            // asset is reported.
            if (!results[i].Success) continue;
            foreach (var note in results[i].Notes)
            {
                TagNoteFromOtherAsset(note, otherAssets[i]);
                notes.Add(note);
            }
        }

        // Another refresh (user-triggered, after an edit or on an asset switch) won while these
        // awaits were pending and already published its own, newer notes. Overwriting them with
        // this snapshot would show stale data and never refetch it, since that call already
        // followed its own edit and nothing else fires afterwards.
        if (generation != _refreshGeneration) return;

        CachedNotes = notes;
        NotesChanged?.Invoke();
    }

    private static void TagNoteFromOtherAsset(ShaleNote note, ShaleAsset asset)
    {
        note.AssetLatestVersion = asset.LatestVersion;
        // Any asset type other than "image" is treated as a model.
        if (asset.AssetType == "image")
        {
            note.IsImageNote = true;
            note.AssetName = asset.Name;
            return;
        }

        note.IsModelNote = true;
        // A scene object name from the server is kept. Otherwise the asset name becomes the
        // grouping key.
        if (string.IsNullOrEmpty(note.SceneObjectName)) note.SceneObjectName = asset.Name;
    }

    public void SetShowResolved(bool value)
    {
        // The filter setters only re-filter the cached notes. Nothing is fetched again.
        ShowResolved = value;
        NotesChanged?.Invoke();
    }

    public void SetAssignedToMeOnly(bool value)
    {
        AssignedToMeOnly = value;
        NotesChanged?.Invoke();
    }

    public void SetSearchQuery(string value)
    {
        // A null query becomes empty, which turns search filtering off.
        SearchQuery = value ?? string.Empty;
        NotesChanged?.Invoke();
    }

    /// <summary>Camera notes the filters keep, grouped by node_id.</summary>
    public IReadOnlyList<ShaleNoteCameraGroup> CameraGroups => ComputeCameraGroups();

    /// <summary>Model notes the filters keep, grouped by scene object name.</summary>
    public IReadOnlyList<ShaleNoteModelGroup> ModelNoteGroups => ComputeModelGroups();

    /// <summary>Notes on the project's image assets the filters keep, grouped by image asset.</summary>
    public IReadOnlyList<ShaleNoteImageGroup> ImageNoteGroups => ComputeImageGroups();

    /// <summary>
    /// Camera notes are those from the active asset, neither model nor image. Groups are recomputed
    /// on every property read.
    /// </summary>
    private List<ShaleNoteCameraGroup> ComputeCameraGroups()
        => CachedNotes.Where(n => !n.IsModelNote && !n.IsImageNote && PassesFilters(n))
            .GroupBy(n => string.IsNullOrEmpty(n.NodeId) ? "(unknown)" : n.NodeId)
            .Select(g => new ShaleNoteCameraGroup { NodeId = g.Key, Notes = g.ToList() })
            .ToList();

    private List<ShaleNoteModelGroup> ComputeModelGroups()
        => CachedNotes.Where(n => n.IsModelNote && PassesFilters(n))
            .GroupBy(n => string.IsNullOrEmpty(n.SceneObjectName) ? n.AssetId : n.SceneObjectName)
            .Select(g => new ShaleNoteModelGroup { SceneObjectName = g.Key, Notes = g.ToList() })
            .ToList();

    private List<ShaleNoteImageGroup> ComputeImageGroups()
        => CachedNotes.Where(n => n.IsImageNote && PassesFilters(n))
            .GroupBy(n => n.AssetId)
            .Select(g => new ShaleNoteImageGroup
            {
                AssetId = g.Key,
                AssetName = g.First().AssetName,
                Notes = g.ToList()
            })
            .ToList();

    /// <summary>Cached replies of a note, fetched lazily when the row is expanded.</summary>
    public IReadOnlyList<ShaleNoteComment> GetReplies(string noteId)
        => _replies.TryGetValue(noteId, out var replies) ? replies : Array.Empty<ShaleNoteComment>();

    public async Task RefreshRepliesAsync(string noteId)
    {
        var credentials = _authSession.Credentials;
        var result = await _backend.FetchRepliesAsync(credentials.ServerUrl, credentials.SessionId, noteId);
        if (!result.Success)
        {
            StatusMessage?.Invoke(result.Error);
            return;
        }

        // The fetched list replaces the note's cached replies as a whole.
        _replies[noteId] = result.Replies;
        NotesChanged?.Invoke();
    }

    public async Task<(bool Success, string Error)> AddCommentAsync(ShaleNote note, string body)
    {
        var credentials = _authSession.Credentials;
        var result = await ExecuteAndRefreshAsync(() =>
            _backend.AddReplyAsync(credentials.ServerUrl, credentials.SessionId, note.Id, body));
        // Replies are cached apart from CachedNotes. The note refresh does not update them, so
        // they are fetched again here.
        if (result.Success) await RefreshRepliesAsync(note.Id);
        return result;
    }

    public Task<(bool Success, string Error)> ToggleStatusAsync(ShaleNote note)
    {
        var credentials = _authSession.Credentials;
        return ExecuteAndRefreshAsync(() =>
            _backend.ToggleNoteStatusAsync(credentials.ServerUrl, credentials.SessionId, note));
    }

    private async Task<(bool Success, string Error)> ExecuteAndRefreshAsync(
        Func<Task<ShaleNoteUpdateResult>> operation)
    {
        // On failure no refresh runs. The error is both raised as a status message and returned.
        var result = await operation();
        if (!result.Success)
        {
            StatusMessage?.Invoke(result.Error);
            return (false, result.Error);
        }

        // The returned result reflects only the operation. A failing refresh reports through
        // StatusMessage alone.
        await RefreshAsync();
        return (true, string.Empty);
    }

    private async void OnActiveAssetChanged()
    {
        // AssetsChanged fires for every model list fetch and for each spinner cycle, not just for
        // switching the asset. The notes already in the cache for the same asset need no refetch.
        var asset = _projectSession.ActiveAsset;
        // A null active asset still goes through to RefreshAsync, which clears the notes.
        if (asset != null && asset.Id == _refreshedAssetId) return;
        // This handler is async void and nothing awaits it, so exceptions are caught here.
        try
        {
            await RefreshAsync();
        }
        catch (Exception e)
        {
            StatusMessage?.Invoke("Failed to refresh notes: " + e.Message);
        }
    }

    private void OnAuthStateChanged()
    {
        // Signing in does not fetch anything here. Clearing resets the refreshed asset, so the
        // next asset change fetches again.
        if (!_authSession.IsAuthenticated) ClearNotes();
    }

    private void ClearNotes()
    {
        // Clearing counts as the newest refresh, so a refresh still in flight drops its result.
        _refreshGeneration++;
        _refreshedAssetId = null;
        CachedNotes = Array.Empty<ShaleNote>();
        _replies.Clear();
        NotesChanged?.Invoke();
    }

    // Resolved notes are skipped unless shown, the assignee filter keeps only the local user's
    // notes, and a search keeps notes whose title, author or short version label match.
    private bool PassesFilters(ShaleNote note)
    {
        // Only the exact status "resolved" is hidden.
        if (!ShowResolved && note.Status == "resolved") return false;
        // The user id is read at filter time, so it follows the current credentials.
        if (AssignedToMeOnly && note.AssigneeId != _authSession.Credentials.UserId) return false;
        // A whitespace-only query still filters. Title and author are substring matches on the
        // untrimmed query, while the version label must equal the trimmed query.
        if (!string.IsNullOrEmpty(SearchQuery) &&
            note.DisplayTitle.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase) < 0 &&
            note.AuthorName.IndexOf(SearchQuery, StringComparison.OrdinalIgnoreCase) < 0 &&
            // A short version label like "v2" is not in the title, so the asset's own label is
            // searched too.
            !string.Equals(SearchQuery.Trim(), ShaleNoteVersion.GetShortVersionLabel(note),
                StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }
}
