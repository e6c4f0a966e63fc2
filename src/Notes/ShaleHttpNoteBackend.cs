/*
 * Carries out the note operations over HTTP. Every call builds an endpoint under the shale prefix
 * and sends it through a ShaleHttpClient that wraps the given HttpClient. List calls pass a
 * one-page GET to ShalePages, which gathers every page before each JSON element is turned into a
 * ShaleNote or ShaleNoteComment. Writes send a small JSON body with POST or PATCH and ignore the
 * response body. A failing status becomes error text through ShaleHttpClient.MapError, given this
 * class's session-expired message; a negative status from the pager gets a generic message
 * instead.
 */
namespace ShalePlugin.Notes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using global::ShalePlugin.Auth;

/// <summary>
/// <see cref="IShaleNoteBackend"/> over the live Shale API, under the `shale` path prefix. Lists
/// paginate and are read fully. Failures come back as results, never as exceptions.
/// </summary>
public class ShaleHttpNoteBackend : IShaleNoteBackend
{
    private const string PathPrefix = "shale";
    private const string UnauthorizedMessage = "Session expired. Please sign in again.";

    /// <summary>
    /// One wrapper, built once around the HttpClient passed in, serves all four operations.
    /// </summary>
    private readonly ShaleHttpClient _httpClient;

    public ShaleHttpNoteBackend(HttpClient httpClient)
    {
        _httpClient = new ShaleHttpClient(httpClient);
    }

    public async Task<ShaleNotesResult> FetchNotesAsync(string serverUrl, string token, string assetId)
    {
        // On success each item is parsed with this assetId as the owner for notes that lack
        // asset_id; on failure the status picks the message, and the result's list is empty.
        var (ok, status, items) = await GetAllPagesAsync(serverUrl, token, $"assets/{assetId}/notes");
        return ok
            ? ShaleNotesResult.Ok(items.Select(item => ParseNote(item, assetId)).ToList())
            : ShaleNotesResult.Fail(MapListError(status));
    }

    public async Task<ShaleNoteRepliesResult> FetchRepliesAsync(string serverUrl, string token, string noteId)
    {
        // Replies carry no asset, so the method group ParseComment is used directly.
        var (ok, status, items) = await GetAllPagesAsync(serverUrl, token, $"notes/{noteId}/replies");
        return ok
            ? ShaleNoteRepliesResult.Ok(items.Select(ParseComment).ToList())
            : ShaleNoteRepliesResult.Fail(MapListError(status));
    }

    public async Task<ShaleNoteUpdateResult> AddReplyAsync(string serverUrl, string token, string noteId, string body)
    {
        // The anonymous object serialises with its property name as the key: a body of "Looks
        // good" is sent as {"body":"Looks good"}.
        var (ok, status, _) = await _httpClient.SendAsync(HttpMethod.Post, serverUrl, PathPrefix,
            $"notes/{noteId}/replies", JsonSerializer.Serialize(new { body }), token);
        return ok ? ShaleNoteUpdateResult.Ok() : ShaleNoteUpdateResult.Fail(MapError(status));
    }

    public async Task<ShaleNoteUpdateResult> ToggleNoteStatusAsync(string serverUrl, string token, ShaleNote note)
    {
        // Any status other than "resolved" counts as open, so the toggle resolves it.
        var status = note.Status == "resolved" ? "open" : "resolved";
        // Example: a note with status "resolved" sends {"status":"open"}, while "open", an empty
        // status or any other value sends {"status":"resolved"}. The note object itself is left
        // unchanged, so its Status stays stale until the notes are fetched again.
        var (ok, code, _) = await _httpClient.SendAsync(HttpMethod.Patch, serverUrl, PathPrefix,
            $"notes/{note.Id}", JsonSerializer.Serialize(new { status }), token);
        return ok ? ShaleNoteUpdateResult.Ok() : ShaleNoteUpdateResult.Fail(MapError(code));
    }

    /// <summary>
    /// One note element. A note without <c>asset_id</c> belongs to the asset it was listed for; a
    /// <c>position</c> or <c>direction</c> object sets HasPosition or HasDirection.
    /// </summary>
    public static ShaleNote ParseNote(JsonElement element, string assetId)
    {
        // RawJson keeps the whole element, fields not mapped here included. IsLegacy is true only
        // for a JSON true, so false, null, a string or a missing property all give false. When
        // meta_data is missing, a default JsonElement of kind Undefined goes to ParseAssetVersion.
        var note = new ShaleNote
        {
            Id = ShaleHttpClient.GetStringOrEmpty(element, "id"),
            Name = ShaleHttpClient.GetStringOrEmpty(element, "name"),
            Title = ShaleHttpClient.GetStringOrEmpty(element, "title"),
            NoteType = ShaleHttpClient.GetStringOrEmpty(element, "note_type"),
            Status = ShaleHttpClient.GetStringOrEmpty(element, "status"),
            AuthorName = ShaleHttpClient.GetStringOrEmpty(element, "author_name"),
            AssigneeId = ShaleHttpClient.GetStringOrEmpty(element, "assignee_id"),
            AssetId = ShaleHttpClient.GetStringOrDefault(element, "asset_id", assetId),
            SceneObjectName = ShaleHttpClient.GetStringOrEmpty(element, "scene_object_name"),
            NodeId = ShaleHttpClient.GetStringOrEmpty(element, "node_id"),
            CaptureGroupId = ShaleHttpClient.GetStringOrEmpty(element, "capture_group_id"),
            IsLegacy = element.TryGetProperty("is_legacy", out var isLegacy) && isLegacy.ValueKind == JsonValueKind.True,
            AssetVersion = ShaleNoteVersion.ParseAssetVersion(
                element.TryGetProperty("meta_data", out var metaData) ? metaData : default),
            RawJson = element.GetRawText(),
        };

        // Only a JSON object counts: null, an array or no property at all leaves HasPosition false
        // and the coordinates unset. Each coordinate is read on its own, so a missing one falls
        // back to the helper's default.
        if (element.TryGetProperty("position", out var position) && position.ValueKind == JsonValueKind.Object)
        {
            note.HasPosition = true;
            note.PosX = ShaleHttpClient.GetDoubleOrDefault(position, "x");
            note.PosY = ShaleHttpClient.GetDoubleOrDefault(position, "y");
            note.PosZ = ShaleHttpClient.GetDoubleOrDefault(position, "z");
        }

        // Checked independently of position, so a note can have a direction without a position or
        // the other way round.
        if (element.TryGetProperty("direction", out var direction) && direction.ValueKind == JsonValueKind.Object)
        {
            note.HasDirection = true;
            note.DirX = ShaleHttpClient.GetDoubleOrDefault(direction, "x");
            note.DirY = ShaleHttpClient.GetDoubleOrDefault(direction, "y");
            note.DirZ = ShaleHttpClient.GetDoubleOrDefault(direction, "z");
        }

        return note;
    }

    /// <summary>
    /// DateCreated is kept as the server's text and is not parsed.
    /// </summary>
    public static ShaleNoteComment ParseComment(JsonElement element) => new()
    {
        UserId = ShaleHttpClient.GetStringOrEmpty(element, "user_id"),
        AuthorName = ShaleHttpClient.GetStringOrEmpty(element, "author_name"),
        Body = ShaleHttpClient.GetStringOrEmpty(element, "body"),
        DateCreated = ShaleHttpClient.GetStringOrEmpty(element, "date_created"),
    };

    /// <summary>
    /// ShalePages decides which page endpoints to request and how they join up; this delegate only
    /// sends an authorised GET for each one and returns the client's (ok, status, body) triple.
    /// </summary>
    private Task<(bool ok, int status, IReadOnlyList<JsonElement> items)> GetAllPagesAsync(string serverUrl, string token, string endpoint)
        => ShalePages.GetAllAsync(pageEndpoint => _httpClient.SendAsync(HttpMethod.Get, serverUrl, PathPrefix, pageEndpoint, null, token), endpoint);

    /// <summary>
    /// Shared by both write operations, so every failing status maps to text in the same way and
    /// carries the session-expired message.
    /// </summary>
    private static string MapError(int statusCode) => ShaleHttpClient.MapError(statusCode, UnauthorizedMessage);

    // A negative code means a page did not parse; it gets the generic message.
    private static string MapListError(int statusCode)
        => statusCode >= 0 ? MapError(statusCode) : "Unexpected response from server.";
}
