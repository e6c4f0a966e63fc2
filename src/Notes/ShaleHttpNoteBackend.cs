namespace ShalePlugin.Notes;

using System;
using System.Net.Http;
using System.Threading.Tasks;

// TODO(notes issue): the HTTP calls.
public class ShaleHttpNoteBackend : IShaleNoteBackend
{
    public ShaleHttpNoteBackend(HttpClient httpClient)
    {
    }

    public Task<ShaleNotesResult> FetchNotesAsync(string serverUrl, string token, string assetId) => throw new NotImplementedException();

    public Task<ShaleNoteRepliesResult> FetchRepliesAsync(string serverUrl, string token, string noteId) => throw new NotImplementedException();

    public Task<ShaleNoteUpdateResult> AddReplyAsync(string serverUrl, string token, string noteId, string body) => throw new NotImplementedException();

    public Task<ShaleNoteUpdateResult> ToggleNoteStatusAsync(string serverUrl, string token, ShaleNote note) => throw new NotImplementedException();
}
