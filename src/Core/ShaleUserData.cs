/*
 * Builds per-user file paths as pluginRoot/UserData/userFolder/fileName. The plugin root is found
 * by stepping up from the assembly folder past at most one framework folder and then at most one
 * version folder.
 */
using System.Text.RegularExpressions;

namespace ShalePlugin.Core;

// Per-user storage that survives plugin updates: user files live in a
// UserData folder at the plugin root, above the version and framework
// folders, with one folder per user.
public static class ShaleUserData
{
    private static readonly Regex FrameworkFolder = new(
        @"^net\d",
        RegexOptions.IgnoreCase);
    private static readonly Regex VersionFolder = new(
        @"^\d+(\.\d+)+([-+].*)?$");
    private static readonly Regex UnsafeNameCharacters = new(
        @"[^A-Za-z0-9._-]");

    public static string GetPath(string fileName) =>
        GetPath(
            Path.GetDirectoryName(typeof(ShaleUserData).Assembly.Location) ?? string.Empty,
            Environment.UserName,
            fileName);

    public static string GetPath(string assemblyFolder, string userName, string fileName) =>
        Path.Combine(
            GetPluginRoot(assemblyFolder), "UserData", GetUserFolderName(userName), fileName);

    /// <summary>
    /// For example, root/1.2.0/net7.0 gives root: net7.0 matches the framework pattern, then 1.2.0
    /// matches the version pattern. A step is skipped when the name doesn't match or the folder has
    /// no parent.
    /// </summary>
    public static string GetPluginRoot(string assemblyFolder)
    {
        var folder = new DirectoryInfo(assemblyFolder);
        if (folder.Parent is not null && FrameworkFolder.IsMatch(folder.Name))
            folder = folder.Parent;
        if (folder.Parent is not null && VersionFolder.IsMatch(folder.Name))
            folder = folder.Parent;
        return folder.FullName;
    }

    /// <summary>
    /// Each character other than a letter, digit, dot, underscore or hyphen becomes an underscore,
    /// so "a b" gives "a_b". A null or empty name gives "user".
    /// </summary>
    public static string GetUserFolderName(string userName)
    {
        var safeName = UnsafeNameCharacters.Replace(userName ?? string.Empty, "_");
        return safeName.Length > 0 ? safeName : "user";
    }
}
