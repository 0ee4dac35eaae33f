// Stand-in for the Rhino host (RhinoCommon), written for this project: only the members the
// DevilFruit plug-in calls, plus what the example host needs to load it and drive its commands.
// Documents, tables and settings live in memory; drawing calls do nothing.
using System;
using System.Collections.Generic;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        public static ToolbarFileCollection ToolbarFiles { get; } = new ToolbarFileCollection();

        public static void WriteLine(string message) => Console.WriteLine(message);

        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);

        // The host has a single thread, so the delegate runs at once.
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);

        /// <summary>Raised by the host when it has finished handling a line of input.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
    }

    public class RhinoDoc
    {
        public RhinoDoc()
        {
            Layers = new LayerTable();
            InstanceDefinitions = new InstanceDefinitionTable();
            Objects = new ObjectTable(this);
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public ViewTable Views { get; }
    }

    /// <summary>In-memory key/value settings, as the host keeps them for a plug-in or command.</summary>
    public class PersistentSettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private bool TryGet<T>(string key, out T value)
        {
            if (_values.TryGetValue(key, out var stored) && stored is T typed)
            {
                value = typed;
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetString(string key, out string value) => TryGet(key, out value);
        public bool TryGetBool(string key, out bool value) => TryGet(key, out value);
        public bool TryGetDouble(string key, out double value) => TryGet(key, out value);
        public bool TryGetInteger(string key, out int value) => TryGet(key, out value);

        public string GetString(string key, string defaultValue) => TryGetString(key, out var v) ? v : defaultValue;
        public bool GetBool(string key, bool defaultValue) => TryGetBool(key, out var v) ? v : defaultValue;
        public double GetDouble(string key, double defaultValue) => TryGetDouble(key, out var v) ? v : defaultValue;
        public int GetInteger(string key, int defaultValue) => TryGetInteger(key, out var v) ? v : defaultValue;

        public void SetString(string key, string value) => _values[key] = value;
        public void SetBool(string key, bool value) => _values[key] = value;
        public void SetDouble(string key, double value) => _values[key] = value;
        public void SetInteger(string key, int value) => _values[key] = value;

        public void DeleteItem(string key) => _values.Remove(key);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        public PersistentSettings Settings { get; } = new PersistentSettings();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>Called by the host when it loads the plug-in.</summary>
        public LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        public PersistentSettings Settings { get; } = new PersistentSettings();

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Called by the host when the user runs the command.</summary>
        public Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.FileIO
{
    public class FileReference
    {
        private FileReference(string fullPath) => FullPath = fullPath;

        public string FullPath { get; }

        public static FileReference CreateFromFullPath(string fullPath) => new FileReference(fullPath);
    }

    public static class File3dm
    {
        // No .3dm reader here: a file has no preview image.
        public static System.Drawing.Bitmap ReadPreviewImage(string path) => null;
    }
}

namespace Rhino.UI
{
    public class ToolbarGroup
    {
        public string Name { get; internal set; }
        public bool Visible { get; set; }
    }

    public class ToolbarFile
    {
        internal readonly List<ToolbarGroup> Groups = new List<ToolbarGroup>();

        public string Name { get; internal set; }
        public string Path { get; internal set; }

        public ToolbarGroup GetGroup(int index) => index >= 0 && index < Groups.Count ? Groups[index] : null;
    }

    public class ToolbarFileCollection
    {
        private readonly List<ToolbarFile> _files = new List<ToolbarFile>();

        public ToolbarFile FindByName(string name, bool ignoreCase) =>
            _files.Find(f => string.Equals(f.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>Reads the toolbar groups of a .rui file; groups start hidden.</summary>
        public ToolbarFile Open(string path)
        {
            var xml = System.Xml.Linq.XDocument.Load(path);
            var file = new ToolbarFile { Name = System.IO.Path.GetFileNameWithoutExtension(path), Path = path };
            foreach (var group in xml.Descendants("tool_bar_group"))
                file.Groups.Add(new ToolbarGroup { Name = (string)group.Element("text")?.Element("locale_1033") });
            _files.Add(file);
            return file;
        }
    }
}
