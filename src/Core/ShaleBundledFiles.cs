using System.IO;

namespace ShalePlugin.Core
{
    /// <summary>
    /// Resolves files that ship inside the plugin bundle, next to the plugin
    /// assembly.
    /// </summary>
    public static class ShaleBundledFiles
    {
        /// <summary>
        /// Resolves a file in a tool's folder under <c>ThirdParty/</c>, inside
        /// the current platform's native subfolder. For example, ResolveNative("x", "a.dll") gives
        /// &lt;plugin folder&gt;/ThirdParty/x/&lt;NativeFolder&gt;/a.dll.
        /// </summary>
        public static string ResolveNative(string tool, string fileName) =>
            Path.Combine(PluginFolder, "ThirdParty", tool, ShalePlatform.NativeFolder, fileName);

        /// <summary>
        /// Resolves a file in the bundle's top-level <c>Docs/</c> folder.
        /// </summary>
        public static string ResolveDocs(string fileName) =>
            Path.Combine(PluginFolder, "Docs", fileName);

        /// <summary>
        /// Empty when the assembly's directory can't be resolved. The resolved paths are then
        /// relative to the working directory.
        /// </summary>
        private static string PluginFolder =>
            Path.GetDirectoryName(typeof(ShaleBundledFiles).Assembly.Location) ?? string.Empty;
    }
}
