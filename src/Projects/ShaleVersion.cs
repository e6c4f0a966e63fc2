/*
 * Represents one version of an asset, read from a JSON object whose file details sit in a nested
 * "files" object. It also chooses a version by number, falling back to the highest-numbered one.
 */
using System.Text.Json;
using ShalePlugin.Auth;

namespace ShalePlugin.Projects;

public class ShaleVersion
{
    public string Id { get; set; } = string.Empty;
    public string OrganisationId { get; set; } = string.Empty;
    public string AssetId { get; set; } = string.Empty;
    public int Number { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public string Manifest { get; set; } = string.Empty;
    public string Thumbnail { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;

    /// <summary>
    /// Number is 0 unless the JSON supplies a value, so a version is complete only when its parsed
    /// number is positive.
    /// </summary>
    public bool IsComplete => Number > 0;

    public static ShaleVersion Parse(JsonElement element)
    {
        // When "files" is missing or is not an object, files stays a default JsonElement, whose
        // ValueKind is Undefined. FileField then returns an empty string for every file field
        // instead of reading from it.
        var files = element.TryGetProperty("files", out var f) && f.ValueKind == JsonValueKind.Object
            ? f
            : default;

        string FileField(string name)
        {
            if (files.ValueKind != JsonValueKind.Object)
            {
                return string.Empty;
            }

            return ShaleHttpClient.GetStringOrEmpty(files, name);
        }

        return new ShaleVersion
        {
            Id = ShaleHttpClient.GetStringOrEmpty(element, "id"),
            OrganisationId = ShaleHttpClient.GetStringOrEmpty(element, "organisation_id"),
            AssetId = ShaleHttpClient.GetStringOrEmpty(element, "asset_id"),
            Number = ShaleHttpClient.GetIntOrDefault(element, "number"),
            Kind = FileField("kind"),
            File = FileField("file"),
            Manifest = FileField("manifest"),
            Thumbnail = FileField("thumbnail"),
            Hash = FileField("hash"),
        };
    }

    /// <summary>
    /// For versions numbered 1, 2 and 3, asking for 2 returns version 2, asking for 5 returns
    /// version 3, and an empty sequence returns null. ToList enumerates the input only once, even
    /// though it is searched twice.
    /// </summary>
    public static ShaleVersion? FindOrLatest(IEnumerable<ShaleVersion> versions, int number)
    {
        var list = versions.ToList();
        var match = list.FirstOrDefault(v => v.Number == number);
        return match ?? list.OrderByDescending(v => v.Number).FirstOrDefault();
    }
}
