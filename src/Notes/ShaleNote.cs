namespace ShalePlugin.Notes;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A review note on an asset. String properties start out empty rather than null; the parser
/// fills the server's fields and the session sets the grouping flags and versions.
/// </summary>
public class ShaleNote
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    /// <summary>The title, else the name; never null, because search reads it.</summary>
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title
        : !string.IsNullOrWhiteSpace(Name) ? Name : "Untitled note";

    public string NoteType { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string AuthorName { get; set; } = string.Empty;

    public string AssigneeId { get; set; } = string.Empty;

    public string AssetId { get; set; } = string.Empty;

    public string AssetName { get; set; } = string.Empty;

    public string SceneObjectName { get; set; } = string.Empty;

    public string NodeId { get; set; } = string.Empty;

    public string CaptureGroupId { get; set; } = string.Empty;

    public int AssetVersion { get; set; } = 1;

    public int AssetLatestVersion { get; set; }

    public bool IsModelNote { get; set; }

    public bool IsImageNote { get; set; }

    public bool IsLegacy { get; set; }

    public bool HasPosition { get; set; }

    public bool HasDirection { get; set; }

    public double PosX { get; set; }

    public double PosY { get; set; }

    public double PosZ { get; set; }

    public double DirX { get; set; }

    public double DirY { get; set; }

    public double DirZ { get; set; }

    /// <summary>The note as the server sent it, for the viewer's sidecar.</summary>
    public string RawJson { get; set; } = string.Empty;

    /// <summary>"2024-03-05T10:20:00Z" reads "5 Mar 2024"; text that is not a date is shown as it is.</summary>
    public static string FormatDate(string isoTimestamp) =>
        DateTimeOffset.TryParse(isoTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture)
            : isoTimestamp ?? string.Empty;
}

public class ShaleNoteComment
{
    public string UserId { get; set; } = string.Empty;

    public string AuthorName { get; set; } = string.Empty;

    public string Body { get; set; } = string.Empty;

    public string DateCreated { get; set; } = string.Empty;
}

public class ShaleNoteCameraGroup
{
    public string NodeId { get; set; } = string.Empty;

    public IReadOnlyList<ShaleNote> Notes { get; set; } = Array.Empty<ShaleNote>();
}

public class ShaleNoteModelGroup
{
    public string SceneObjectName { get; set; } = string.Empty;

    public IReadOnlyList<ShaleNote> Notes { get; set; } = Array.Empty<ShaleNote>();
}

public class ShaleNoteImageGroup
{
    public string AssetId { get; set; } = string.Empty;

    public string AssetName { get; set; } = string.Empty;

    public IReadOnlyList<ShaleNote> Notes { get; set; } = Array.Empty<ShaleNote>();
}
