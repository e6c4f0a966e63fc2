/*
 * Reads a note's version number from its JSON metadata and formats it into display labels such as
 * "v2" or "v2 of 5".
 */
namespace ShalePlugin.Notes;

using System;
using System.Globalization;
using System.Text.Json;

public static class ShaleNoteVersion
{
    public static int ParseAssetVersion(JsonElement metaData)
    {
        // Metadata that is not a JSON object, or has no "version" property, counts as version 1. A
        // "version" value that is neither a number nor a parsable numeric string also counts as
        // version 1.
        if (metaData.ValueKind != JsonValueKind.Object ||
            !metaData.TryGetProperty("version", out var version))
        {
            return 1;
        }

        if (version.ValueKind == JsonValueKind.Number)
        {
            // Fractions are cut toward zero and anything below 1 is raised to 1. For example, 2.9
            // gives 2, and both 0 and -3 give 1.
            return Math.Max(1, (int)version.GetDouble());
        }

        if (version.ValueKind == JsonValueKind.String &&
            double.TryParse(version.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            return Math.Max(1, (int)parsed);
        }

        return 1;
    }

    public static string GetVersionLabel(ShaleNote note)
    {
        // A latest version of 0 or less is treated as unknown. With version 2 and latest 5 the
        // label is "v2 of 5"; with latest 2 or 0 it is just "v2".
        if (note.AssetLatestVersion > 0 && note.AssetLatestVersion != note.AssetVersion)
        {
            return $"v{note.AssetVersion} of {note.AssetLatestVersion}";
        }

        return GetShortVersionLabel(note);
    }

    public static string GetShortVersionLabel(ShaleNote note)
    {
        return $"v{note.AssetVersion}";
    }
}
