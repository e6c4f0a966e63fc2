/*
 * Returns the named child section of a plugin's persistent settings, adding it under the root when
 * TryGetChild does not find it.
 */
using Rhino;
using Rhino.PlugIns;

namespace ShalePlugin.Core
{
    public static class ShaleSettingsSection
    {
        public static PersistentSettings GetOrCreate(PlugIn plugin, string sectionKey)
        {
            PersistentSettings root = plugin.Settings;
            return root.TryGetChild(sectionKey, out PersistentSettings section)
                ? section
                : root.AddChild(sectionKey);
        }
    }
}
