// Example host: the Rhino host's part, and no more, for running the DevilFruit plug-in here.
// It loads the plug-in as Rhino does (OnLoad, then Idle), registers its commands by English name
// and reads lines from standard input: the host commands below, or a plug-in command's name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DevilFruit.Example;

public static partial class Host
{
    /// <summary>
    /// Looked up case-insensitively, so "mycommand" finds "MyCommand"; a second command with the
    /// same English name replaces the first.
    /// </summary>
    private static readonly Dictionary<string, Command> Commands = new(StringComparer.OrdinalIgnoreCase);

    public static void Main() => Run();

    /// <summary>Runs typed lines against a new document until Exit or the end of input.</summary>
    public static void Run()
    {
        // The plug-in loads before the document exists. The loop ends at end of input (null) or a
        // line that is exactly "Exit" after trimming; the match is case-sensitive.
        Load();
        var doc = RhinoDoc.ActiveDoc = new RhinoDoc();
        string line;
        while ((line = Console.ReadLine()?.Trim()) != null && line != "Exit")
        {
            try
            {
                Execute(doc, line);
            }
            catch (Exception ex)
            {
                // A failing line prints only the exception type and message, and reading goes on.
                Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
            }
            // Raised after every line, failed ones too, as Rhino idles between commands.
            RhinoApp.RaiseIdle();
        }
    }

    private static void Load()
    {
        // Set once a plug-in is loaded, so a second Run does not load it or register its commands
        // again.
        if (DevilFruitPlugin.Instance != null) return;
        string error = null;
        new DevilFruitPlugin().Load(ref error);
        // Only concrete Command subclasses, each made with its parameterless constructor.
        foreach (var type in LoadableTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
        {
            var command = (Command)Activator.CreateInstance(type);
            Commands[command.EnglishName] = command;
        }
        RhinoApp.RaiseIdle();
    }

    // The window types need WPF, which this machine may not have; the commands load without it.
    private static IEnumerable<Type> LoadableTypes()
    {
        try { return typeof(DevilFruitPlugin).Assembly.GetTypes(); }
        catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
    }

    private static void Execute(RhinoDoc doc, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        // The second word names the new object, e.g. "Point Tree1 1,2,0"; with one word the
        // attributes are null.
        var name = words.Length > 1 ? new ObjectAttributes { Name = words[1] } : null;
        switch (words[0])
        {
            case "Point":
                doc.Objects.AddPoint(ParsePoint(words[2]), name);
                break;
            case "Mesh":
                var mesh = new Mesh();
                mesh.Vertices.AddRange(words.Skip(2).Select(ParsePoint));
                mesh.Faces.Add(Enumerable.Range(0, mesh.Vertices.Count).ToArray());
                doc.Objects.AddMesh(mesh, name);
                break;
            case "Block":
                var index = doc.InstanceDefinitions.Find(words[2])?.Index ?? doc.InstanceDefinitions.Add(words[2], string.Empty, Point3d.Origin, new GeometryBase[0], new ObjectAttributes[0]);
                // Block needs name, definition, layer and point: "Block B1 Tree Assets::Trees
                // 5,0,0 90". The definition is found or added empty at the origin.
                name.LayerIndex = FindOrAddLayer(doc, words[3]);
                var angle = words.Length > 5 ? double.Parse(words[5], CultureInfo.InvariantCulture) * Math.PI / 180 : 0;
                var insertion = ParsePoint(words[4]);
                // Translation first, then rotation about Z through the insertion point: 90 degrees
                // gives π/2, and the instance sits at 5,0,0 turned a quarter turn.
                doc.Objects.AddInstanceObject(index, Transform.Rotation(angle, Vector3d.ZAxis, insertion) * Transform.Translation(insertion - Point3d.Origin), name);
                break;
            case "Camera":
                doc.Views.ActiveView.ActiveViewport.SetCameraLocation(ParsePoint(words[1]), false);
                break;
            case "Grasshopper":
                OpenGrasshopper();
                break;
            case "List":
                foreach (var obj in doc.Objects)
                {
                    var entry = $"{obj.Attributes.Name} {obj.ObjectType} {LayerPath(doc, doc.Layers[obj.Attributes.LayerIndex])}";
                    if (obj is InstanceObject instance)
                    {
                        var x = instance.InstanceXform;
                        // The first two columns of the transform are the instance's X and Y axes;
                        // at 90 degrees X prints as 0,1,0.
                        entry += $" {instance.InstanceDefinition.Name} {instance.InsertionPoint} {new Vector3d(x.M00, x.M10, x.M20)} {new Vector3d(x.M01, x.M11, x.M21)}";
                    }
                    Console.WriteLine(entry);
                }
                break;
            default:
                // Any other first word runs a registered plug-in command and prints its Result.
                if (!Commands.TryGetValue(words[0], out var command))
                    Console.WriteLine($"Unknown command: {words[0]}");
                else
                    Console.WriteLine($"{command.EnglishName}: {command.Run(doc)}");
                break;
        }
    }

    private static Point3d ParsePoint(string text)
    {
        // Expects "x,y,z" with a dot decimal, e.g. "1.5,2,0"; fewer than three values throws,
        // extra ones are ignored.
        var xyz = text.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        return new Point3d(xyz[0], xyz[1], xyz[2]);
    }

    /// <summary>Finds the layer of a full path such as Assets::Trees, adding the missing levels.</summary>
    private static int FindOrAddLayer(RhinoDoc doc, string path)
    {
        Layer parent = null;
        // "Assets::Trees" finds a top-level Assets, whose parent is Guid.Empty, then a Trees under
        // it; each level is added with its parent when missing.
        foreach (var name in path.Split("::"))
        {
            var parentId = parent?.Id ?? Guid.Empty;
            var layer = doc.Layers.FirstOrDefault(l => l.Name == name && l.ParentLayerId == parentId);
            parent = layer ?? doc.Layers[doc.Layers.Add(new Layer { Name = name, ParentLayerId = parentId })];
        }
        return parent.Index;
    }

    /// <summary>
    /// Walks up through the parents, so a layer Trees under Assets gives "Assets::Trees".
    /// </summary>
    private static string LayerPath(RhinoDoc doc, Layer layer) =>
        layer.ParentLayerId == Guid.Empty ? layer.Name : LayerPath(doc, doc.Layers.FindId(layer.ParentLayerId)) + "::" + layer.Name;
}
