/*
 * Immutable outcomes of note calls, made only through Ok or Fail. Ok stores an empty error. Fail
 * stores the message and, for the list results, an empty list, so callers can read Notes or
 * Replies without a null check after a failure. Success is the flag to test, since a successful
 * list may also be empty.
 */
namespace ShalePlugin.Notes;

using System;
using System.Collections.Generic;

public sealed class ShaleNotesResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleNote> Notes { get; }

    private ShaleNotesResult(bool success, string error, IReadOnlyList<ShaleNote> notes)
    {
        Success = success;
        Error = error;
        Notes = notes;
    }

    /// <summary>
    /// The list is kept as passed, so a caller that later changes it changes this result too.
    /// </summary>
    public static ShaleNotesResult Ok(IReadOnlyList<ShaleNote> notes)
        => new(true, string.Empty, notes);

    public static ShaleNotesResult Fail(string error)
        => new(false, error, Array.Empty<ShaleNote>());
}

public sealed class ShaleNoteRepliesResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleNoteComment> Replies { get; }

    private ShaleNoteRepliesResult(bool success, string error, IReadOnlyList<ShaleNoteComment> replies)
    {
        Success = success;
        Error = error;
        Replies = replies;
    }

    public static ShaleNoteRepliesResult Ok(IReadOnlyList<ShaleNoteComment> replies)
        => new(true, string.Empty, replies);

    public static ShaleNoteRepliesResult Fail(string error)
        => new(false, error, Array.Empty<ShaleNoteComment>());
}

public sealed class ShaleNoteUpdateResult
{
    public bool Success { get; }
    public string Error { get; }

    private ShaleNoteUpdateResult(bool success, string error)
    {
        Success = success;
        Error = error;
    }

    public static ShaleNoteUpdateResult Ok()
        => new(true, string.Empty);

    public static ShaleNoteUpdateResult Fail(string error)
        => new(false, error);
}
