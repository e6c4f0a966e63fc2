using System.Diagnostics;
using System.IO;

namespace ShalePlugin.Core;

// Shared launcher for the Shale Viewer: writes preview files into a stable
// temp folder and starts the viewer detached with --mode/--asset/--data
// arguments, reporting launch failures as an error message.
public static class ShaleViewerLauncher
{
    public static string PreviewDirectory =>
        Path.Combine(Path.GetTempPath(), "ShalePreview");

    public static string ViewerPath =>
        ShaleBundledFiles.ResolveNative("shale_viewer", ShalePlatform.ExecutableName("shale_viewer"));

    // Writes the bytes into the preview folder under a preview_ prefixed name.
    public static string WritePreviewFile(string fileName, byte[] bytes)
    {
        Directory.CreateDirectory(PreviewDirectory);
        // File.WriteAllBytes replaces an existing preview of the same name.
        var path = Path.Combine(PreviewDirectory, "preview_" + fileName);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// One sidecar per mode, reused by every launch in that mode.
    /// </summary>
    public static string GetSidecarPath(string mode) =>
        Path.Combine(PreviewDirectory, "preview_" + mode + "_data.json");

    public static string BuildArguments(
        string mode, string assetPath, string? dataPath, (int X, int Y)? anchor,
        IEnumerable<string>? extraArgs)
    {
        // Each whole "--key=path" is wrapped in quotes so a path with spaces stays one argument.
        // Example: --mode=orbit "--asset=C:\a b.glb". The mode and anchor numbers are not quoted.
        var args = new List<string> { "--mode=" + mode, Quote("--asset=" + assetPath) };
        if (dataPath is not null)
            args.Add(Quote("--data=" + dataPath));
        if (anchor is { } point)
        {
            args.Add($"--anchor-x={point.X}");
            args.Add($"--anchor-y={point.Y}");
        }
        args.AddRange((extraArgs ?? Enumerable.Empty<string>()).Select(Quote));
        return string.Join(" ", args);
    }

    // Returns an error message on failure (null on success).
    public static string? Launch(
        string mode, string assetPath, string? dataPath, (int X, int Y)? anchor,
        IEnumerable<string>? extraArgs = null)
    {
        var viewer = ViewerPath;
        if (!File.Exists(viewer))
            return "Shale Viewer not found. Reinstall the plugin.";
        try
        {
            ShalePlatform.EnsureExecutable(viewer);
            var startInfo = new ProcessStartInfo
            {
                FileName = viewer,
                Arguments = BuildArguments(
                    mode, Path.GetFullPath(assetPath), dataPath, anchor, extraArgs),
                WorkingDirectory = Path.GetDirectoryName(viewer)!,
                UseShellExecute = false,
            };
            // Dispose frees only this process handle; the viewer keeps running on its own. Start
            // may return null, which is also treated as success.
            Process.Start(startInfo)?.Dispose();
            return null;
        }
        catch (Exception exception)
        {
            return "Could not launch the Shale Viewer: " + exception.Message;
        }
    }

    private static string Quote(string arg) => "\"" + arg + "\"";
}
