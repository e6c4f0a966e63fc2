/*
 * Server operations on notes: list an asset's notes, read and add replies, and switch a note
 * between open and resolved, each given the server address and token.
 */
namespace ShalePlugin.Notes;

using System.Threading.Tasks;

public interface IShaleNoteBackend
{
    Task<ShaleNotesResult> FetchNotesAsync(string serverUrl, string token, string assetId);

    Task<ShaleNoteRepliesResult> FetchRepliesAsync(string serverUrl, string token, string noteId);

    Task<ShaleNoteUpdateResult> AddReplyAsync(string serverUrl, string token, string noteId, string body);

    /// <summary>Resolves an open note and reopens a resolved one.</summary>
    Task<ShaleNoteUpdateResult> ToggleNoteStatusAsync(string serverUrl, string token, ShaleNote note);
}
