/*
 * Passes data to native builders through temp files. Each method writes its inputs to uniquely
 * named files in the temp folder and calls the matching ShaleLib builder. It then reads the output
 * back as a string and deletes the files in a finally block, even when the builder fails.
 * ShaleVersionFiles gathers the kind-specific inputs for the version-files builder, and its
 * private constructor leaves three factories as the only ways to build one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ShalePlugin.Core;

namespace ShalePlugin.Upload;

/// <summary>
/// What the caller wants on the version. An environment carries a manifest and
/// a thumbnail, a model a file and its hash, a video a file with an optional
/// thumbnail and hash.
/// </summary>
public sealed class ShaleVersionFiles
{
    public ShaleLibVersionKind Kind { get; }
    public string File { get; }
    public string? Thumbnail { get; }
    public string? Hash { get; }

    private ShaleVersionFiles(
        ShaleLibVersionKind kind,
        string file,
        string? thumbnail,
        string? hash)
    {
        Kind = kind;
        File = file;
        Thumbnail = thumbnail;
        Hash = hash;
    }

    /// <summary>
    /// The manifest path is stored in File, and an environment carries no hash.
    /// </summary>
    public static ShaleVersionFiles Environment(string manifest, string thumbnail)
        => new(ShaleLibVersionKind.Environment, manifest, thumbnail, null);

    /// <summary>
    /// A model carries no thumbnail, so Thumbnail stays null.
    /// </summary>
    public static ShaleVersionFiles Model(string file, string hash)
        => new(ShaleLibVersionKind.Model, file, null, hash);

    public static ShaleVersionFiles Video(string file, string? thumbnail, string? hash)
        => new(ShaleLibVersionKind.Video, file, thumbnail, hash);
}

/// <summary>
/// The real <see cref="IShaleUploadBodies"/> — runs the native library's
/// file-backed plan, form, version-files and embeds builders and hands file
/// contents back as strings.
/// </summary>
public sealed class ShaleLibUploadBodies : IShaleUploadBodies
{
    public bool TryPlanFiles(
        string versionDir,
        out IReadOnlyList<string> names,
        out string error)
    {
        names = Array.Empty<string>();
        // A GUID in the name keeps concurrent calls from sharing one plan file.
        var planPath = Path.Combine(Path.GetTempPath(), $"shale-plan-{Guid.NewGuid()}.json");
        try
        {
            // On failure, error comes from the builder and names stays empty.
            if (!ShaleLib.BuildUploadPlanFile(versionDir, planPath, out error))
                return false;

            // If reading or parsing throws, the exception propagates, but the finally block still
            // removes the plan file.
            names = ParsePlanNames(File.ReadAllText(planPath));
            return true;
        }
        finally
        {
            DeleteQuietly(planPath);
        }
    }

    public bool TryWriteForm(
        ShaleUploadGrant grant,
        string name,
        string filePath,
        string bodyPath,
        out string contentType,
        out string error)
        => ShaleLib.BuildUploadFormFile(grant.Json, name, filePath, bodyPath, out contentType, out error);

    public bool TryBuildVersionFiles(
        ShaleVersionFiles files,
        out string json,
        out string error)
    {
        // json is null whenever false is returned.
        json = null!;
        var outPath = Path.Combine(Path.GetTempPath(), $"shale-version-files-{Guid.NewGuid()}.json");
        try
        {
            if (!ShaleLib.BuildVersionFilesFile(
                    files.Kind, files.File, files.Thumbnail, files.Hash, outPath, out error))
                return false;

            json = File.ReadAllText(outPath);
            return true;
        }
        finally
        {
            DeleteQuietly(outPath);
        }
    }

    public bool TryBuildEmbeds(
        string sceneGraphJson,
        string tagsJson,
        out string json,
        out string error)
    {
        json = null!;
        // The native embeds builder takes paths, so both inputs are written out first.
        var basePath = Path.Combine(Path.GetTempPath(), $"shale-embeds-{Guid.NewGuid()}");
        // All three paths share one GUID-based stem, so the finally block can find each one.
        var sgPath = basePath + "-scene_graph.json";
        var tagsPath = basePath + "-tags.json";
        var outPath = basePath + ".json";
        try
        {
            File.WriteAllText(sgPath, sceneGraphJson);
            File.WriteAllText(tagsPath, tagsJson);

            if (!ShaleLib.BuildEmbedsFile(sgPath, tagsPath, outPath, out error))
                return false;

            json = File.ReadAllText(outPath);
            return true;
        }
        finally
        {
            DeleteQuietly(sgPath);
            DeleteQuietly(tagsPath);
            DeleteQuietly(outPath);
        }
    }

    /// <summary>Plan -> ordered list of file names.</summary>
    public static IReadOnlyList<string> ParsePlanNames(string planJson)
    {
        using var doc = JsonDocument.Parse(planJson);
        // Names keep the plan's array order; a missing files or name property makes GetProperty
        // throw KeyNotFoundException to the caller.
        return doc.RootElement.GetProperty("files")
            .EnumerateArray()
            .Select(file => file.GetProperty("name").GetString())
            .ToList()!;
    }

    private static void DeleteQuietly(string path)
    {
        try
        {
            // Only IOException is swallowed, so other failures such as access denial still
            // propagate out of the finally block.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
