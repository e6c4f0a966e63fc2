// Stand-in for Rhino the program: it does Rhino's part for the Shale plug-in and no more. It starts
// Eto (Gtk), opens the main window, makes the active document with one perspective view and the
// objects of a Wavefront OBJ file, loads the plug-in as Rhino does, shows a panel while it is open,
// keeps the plug-in's PersistentSettings in a small file, and runs commands read from standard input.
//
//   RhinoHost <model.obj> [--run "<command>"]...
//
// Commands: the plug-in's commands by English name, and SelName <name>..., SelNone, NamedView <name>,
// SetCamera <x> <y> <z> <targetX> <targetY> <targetZ>, Exit.
// Settings file: $RHINOHOST_CONFIG (a folder, default ~/.config/RhinoHost)/<plug-in assembly>.settings.json.
using System.Globalization;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost;

public static class Program
{
    private static readonly List<Command> Commands = new();

    [STAThread]
    public static void Main(string[] args)
    {
        var app = new Application(Eto.Platforms.Gtk);
        var dock = new Panel { Width = 520 };
        var window = new Form
        {
            Title = "Rhino (stand-in)",
            ClientSize = new Eto.Drawing.Size(1100, 800),
            Content = new TableLayout(new TableRow(new TableCell(new Label { Text = "Perspective" }, true), new TableCell(dock))),
        };
        RhinoEtoApp.MainWindow = window;
        Panels.Show += (_, e) => dock.Content = e.Show ? Panels.GetPanel(e.PanelId, RhinoDoc.ActiveDoc) as Control : null;

        string objPath = null;
        var runCommands = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--run" && i + 1 < args.Length) runCommands.Add(args[++i]);
            else objPath = args[i];
        }

        var doc = RhinoDoc.Create();
        if (objPath != null)
        {
            doc.Name = Path.GetFileName(objPath);
            ReadObj(doc, objPath);
            var box = BoundingBox.Empty;
            foreach (var obj in doc.Objects.GetObjectList(ObjectType.AnyObject)) box.Union(obj.Geometry.GetBoundingBox(true));
            doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(box);
        }

        // Rhino loads a plug-in by constructing its PlugIn class, calling its load and creating each command.
        var assembly = System.Reflection.Assembly.Load("ShalePlugin");
        var plugIn = (PlugIn)Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract));
        var settingsPath = Path.Combine(
            Environment.GetEnvironmentVariable("RHINOHOST_CONFIG")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "RhinoHost"),
            assembly.GetName().Name + ".settings.json");
        plugIn.Settings.LoadFromFile(settingsPath);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => plugIn.Settings.SaveToFile(settingsPath);
        var error = string.Empty;
        // HostLoad's outcome and the error text it fills in are never looked at, and the commands
        // are created regardless, whereas Rhino reports a failed plug-in load and does not add
        // that plug-in's commands.
        plugIn.HostLoad(ref error);
        foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
        {
            Commands.Add((Command)Activator.CreateInstance(type));
        }

        window.Shown += (_, _) =>
        {
            runCommands.ForEach(Execute);
            new Thread(ReadCommands) { IsBackground = true }.Start();
        };
        app.Run(window);
        plugIn.Settings.SaveToFile(settingsPath);
    }

    private static void ReadCommands()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var command = line;
            Application.Instance.Invoke(() => Execute(command));
        }
    }

    private static void Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty line does nothing here, whereas Enter at an empty Rhino command prompt repeats
        // the last command.
        if (words.Length == 0) return;
        var doc = RhinoDoc.ActiveDoc;
        var viewport = doc.Views.ActiveView.ActiveViewport;
        try
        {
            var command = Commands.FirstOrDefault(c => string.Equals(c.EnglishName, words[0], StringComparison.OrdinalIgnoreCase));
            if (command != null)
            {
                // Every plug-in command runs as Interactive and any words after its name are
                // dropped, whereas Rhino feeds text after a command name to that command's prompts
                // and runs a name typed with a leading hyphen in scripted mode.
                command.HostRun(doc, RunMode.Interactive);
                return;
            }
            switch (words[0].ToLowerInvariant())
            {
                case "selname":
                    var selected = doc.Objects.GetObjectList(ObjectType.AnyObject)
                        .Where(o => words.Skip(1).Contains(o.Attributes.Name))
                        .Count(o => doc.Objects.Select(o.Id));
                    RhinoApp.WriteLine($"{selected} object(s) added to selection.");
                    break;
                case "selnone":
                    doc.Objects.UnselectAll();
                    break;
                case "namedview" when words.Length == 2:
                    doc.NamedViews.Add(words[1], viewport.Id);
                    RhinoApp.WriteLine($"Named view '{words[1]}' saved.");
                    break;
                case "setcamera" when words.Length == 7:
                    var v = words.Skip(1).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    viewport.SetCameraLocations(new Point3d(v[3], v[4], v[5]), new Point3d(v[0], v[1], v[2]));
                    break;
                case "exit":
                    Application.Instance.Quit();
                    break;
                default:
                    RhinoApp.WriteLine($"Unknown command: {line}");
                    break;
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"{words[0]} failed: {ex}");
        }
    }

    /// <summary>One object per `o` name: a mesh from its `f` lines, a polyline from each of its `l` lines.</summary>
    private static void ReadObj(RhinoDoc doc, string path)
    {
        var vertices = new List<Point3d>();
        string name = null;
        Mesh mesh = null;
        Dictionary<int, int> meshIndex = null;

        void FlushMesh()
        {
            if (mesh != null) doc.Objects.Add(mesh, new ObjectAttributes { Name = name });
            mesh = null;
        }

        int Index(string word)
        {
            var i = int.Parse(word.Split('/')[0], CultureInfo.InvariantCulture);
            return i < 0 ? vertices.Count + i : i - 1;
        }

        foreach (var raw in File.ReadLines(path))
        {
            var words = raw.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            // Only v, o, f and l records are read, and vt and vn lines fall through, so meshes
            // arrive without texture coordinates or normals, whereas Rhino's OBJ import keeps
            // both.
            switch (words[0])
            {
                case "v":
                    vertices.Add(new Point3d(
                        double.Parse(words[1], CultureInfo.InvariantCulture),
                        double.Parse(words[2], CultureInfo.InvariantCulture),
                        double.Parse(words[3], CultureInfo.InvariantCulture)));
                    break;
                case "o":
                    FlushMesh();
                    name = string.Join(' ', words.Skip(1));
                    break;
                case "f":
                    if (mesh == null)
                    {
                        mesh = new Mesh();
                        meshIndex = new Dictionary<int, int>();
                    }
                    var face = words.Skip(1).Select(w =>
                    {
                        var i = Index(w);
                        if (!meshIndex.TryGetValue(i, out var local)) meshIndex[i] = local = mesh.Vertices.Add(vertices[i]);
                        return local;
                    }).ToArray();
                    if (face.Length == 4) mesh.Faces.AddFace(face[0], face[1], face[2], face[3]);
                    else for (var k = 1; k + 1 < face.Length; k++) mesh.Faces.AddFace(face[0], face[k], face[k + 1]);
                    break;
                case "l":
                    doc.Objects.Add(new PolylineCurve(words.Skip(1).Select(w => vertices[Index(w)])), new ObjectAttributes { Name = name });
                    break;
            }
        }
        FlushMesh();
    }
}
