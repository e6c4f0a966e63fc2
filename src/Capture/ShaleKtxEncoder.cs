using System;
using System.Diagnostics;
using System.IO;
using ShalePlugin.Core;

namespace ShalePlugin.Capture;

/// <summary>
/// Encodes EXR tiles as KTX2 with the bundled <c>ktx</c> tool under <c>ThirdParty/ktx/</c>.
/// </summary>
public static class ShaleKtxEncoder
{
    /// <summary>Null when the bundled tool is missing.</summary>
    public static string ResolveExePath()
    {
        var path = ShaleBundledFiles.ResolveNative("ktx", ShalePlatform.ExecutableName("ktx"));
        if (!File.Exists(path))
        {
            return null;
        }
        ShalePlatform.EnsureExecutable(path);
        return path;
    }

    /// <summary>
    /// Throws when the tool fails, so a tile is never silently left out of the set.
    /// </summary>
    public static byte[] EncodeKtx2Bytes(string ktxExePath, byte[] exrBytes)
    {
        var folder = Path.Combine(Path.GetTempPath(), "shale-ktx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var input = Path.Combine(folder, "in.exr");
            var output = Path.Combine(folder, "out.ktx2");
            File.WriteAllBytes(input, exrBytes);
            var startInfo = new ProcessStartInfo
            {
                FileName = ktxExePath,
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            foreach (var argument in new[] { "create", "--format", "R16G16B16_SFLOAT", input, output })
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var process = Process.Start(startInfo)!;
            var stderr = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0 || !File.Exists(output))
            {
                throw new InvalidOperationException($"ktx failed ({process.ExitCode}): {stderr.Trim()}");
            }
            return File.ReadAllBytes(output);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
