using Rhino;
using Rhino.Commands;

namespace ShalePlugin.Tests.Support;

/// <summary>
/// Loads the plug-in once, as the Rhino stand-in's host does: the plug-in class is constructed
/// and loaded, each command created, and a document made active.
/// </summary>
public static class PluginHost
{
    private static readonly Lazy<ShalePlugin> Plugin = new(Load);

    public static ShalePlugin Instance => Plugin.Value;

    public static RhinoDoc Doc { get; private set; }

    public static Result RunCommand(string englishName)
    {
        _ = Instance;
        return EtoUi.Run(() => Commands.First(c => c.EnglishName == englishName).HostRun(Doc, RunMode.Interactive));
    }

    private static readonly List<Command> Commands = new();

    private static ShalePlugin Load()
    {
        return EtoUi.Run(() =>
        {
            Doc = RhinoDoc.Create();
            var plugin = new ShalePlugin();
            var error = string.Empty;
            plugin.HostLoad(ref error);
            foreach (var type in typeof(ShalePlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            {
                Commands.Add((Command)Activator.CreateInstance(type));
            }
            return plugin;
        });
    }
}
