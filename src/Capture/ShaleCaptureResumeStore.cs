/*
 * Keeps each resumable capture in its own folder under a root directory, named by asset id. That
 * folder holds progress.json with the serialized state, next to the staged output files. Save and
 * Load write and read that JSON. StageFile writes files into the folder and EnumerateStagedFiles
 * reads them back with forward-slash relative paths. Delete removes the whole folder, and
 * VerifyNodeFilesExist checks a loaded state against the folder contents before it is used for a
 * resume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ShalePlugin.Capture
{
    /// <summary>
    /// On-disk store for resumable captures. Mirrors each in-progress capture under
    /// a per-asset folder so that a reload can pick up the completed artifacts
    /// instead of re-rendering.
    /// </summary>
    public class ShaleCaptureResumeStore
    {
        private const string ProgressFileName = "progress.json";
        private readonly string _rootFolder;

        public ShaleCaptureResumeStore(string? rootFolder = null)
        {
            _rootFolder = rootFolder ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Shale",
                "CaptureResume");
        }

        private string GetAssetFolder(string assetId) => Path.Combine(_rootFolder, assetId);

        private string GetProgressFilePath(string assetId) => Path.Combine(GetAssetFolder(assetId), ProgressFileName);

        public string GetNodeOutputDirectory(string assetId, string groupPath, string nodeRelativePath)
        {
            // Nests groupPath and then nodeRelativePath inside the asset folder. Path.Combine
            // drops the earlier parts if either argument is an absolute path.
            return Path.Combine(GetAssetFolder(assetId), groupPath, nodeRelativePath);
        }

        public void Save(ShaleCaptureResumeState state)
        {
            Directory.CreateDirectory(GetAssetFolder(state.AssetId));
            // Overwrites any earlier progress file for the same asset.
            File.WriteAllText(GetProgressFilePath(state.AssetId), state.ToJson());
        }

        public ShaleCaptureResumeState? Load(string assetId)
        {
            var path = GetProgressFilePath(assetId);
            if (!File.Exists(path))
            {
                return null;
            }

            // An unreadable or corrupt progress file returns null, the same as a missing one, so
            // the result cannot tell those cases apart.
            try
            {
                return ShaleCaptureResumeState.FromJson(File.ReadAllText(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Delete(string assetId)
        {
            var folder = GetAssetFolder(assetId);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }

        /// <summary>
        /// Validates that the on-disk artifacts referenced by the state still exist for
        /// every recorded node. Lets us detect if the user manually deleted folders so
        /// the resume falls back to a fresh render.
        /// </summary>
        public bool VerifyNodeFilesExist(ShaleCaptureResumeState state)
        {
            // A state with no nodes counts as not verified.
            if (state.Nodes.Count == 0)
            {
                return false;
            }

            foreach (var node in state.Nodes)
            {
                var nodeFolder = Path.Combine(GetAssetFolder(state.AssetId), node.RelativeOutputDir);
                if (!Directory.Exists(nodeFolder))
                {
                    return false;
                }
                // Only files placed directly in the node folder count; files in its subfolders do
                // not satisfy this check.
                if (!Directory.EnumerateFiles(nodeFolder).Any())
                {
                    return false;
                }
            }

            return true;
        }

        public void StageFile(string assetId, string relativePath, byte[] bytes)
        {
            // Forward slashes in relativePath become the platform separator, and any existing file
            // at that path is overwritten.
            var fullPath = Path.Combine(GetAssetFolder(assetId), relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.WriteAllBytes(fullPath, bytes);
        }

        public IReadOnlyList<(string RelativePath, byte[] Bytes)> EnumerateStagedFiles(string assetId)
        {
            var folder = GetAssetFolder(assetId);
            if (!Directory.Exists(folder))
            {
                return Array.Empty<(string, byte[])>();
            }

            var progressFile = GetProgressFilePath(assetId);
            var results = new List<(string, byte[])>();
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // progress.json is skipped so that only staged files come back; the path match
                // ignores case.
                if (string.Equals(file, progressFile, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Turns the full path back into the form StageFile takes, so
                // <folder>\nodes\n1\a.png becomes "nodes/n1/a.png".
                var rel = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace(Path.DirectorySeparatorChar, '/');
                // Every file's bytes are read into memory at once.
                results.Add((rel, File.ReadAllBytes(file)));
            }
            return results;
        }
    }
}
