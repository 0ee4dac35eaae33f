/*
 * Plugin entry point that exposes itself as a static Instance and gives the commands one shared,
 * lazily built settings object. On load it hooks assembly resolution so dependency DLLs are found
 * beside the plugin, and it defers toolbar loading to Rhino's first idle event. Toolbar loading
 * can also be called later, and it opens the toolbar file only if that file is not already loaded.
 */
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace DevilFruit;

public class DevilFruitPlugin : PlugIn
{
    private DevilFruitSettings _pluginSettings;

    public DevilFruitPlugin()
    {
        Instance = this;
    }

    public static DevilFruitPlugin Instance { get; private set; }

    public DevilFruitSettings PluginSettings
    {
        get
        {
            // Built on first access, so the settings constructor's default seeding and folder
            // creation run once, on first use.
            if (_pluginSettings == null)
                _pluginSettings = new DevilFruitSettings(Settings);
            return _pluginSettings;
        }
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

        RhinoApp.Idle += OnRhinoIdle;

        return LoadReturnCode.Success;
    }

    // Loads a dependency DLL from the plugin's own directory (e.g. Google.GenAI).
    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        // args.Name is a full display name and only the simple name is kept, so a request for
        // Google.GenAI at any version maps to Google.GenAI.dll.
        var name = new AssemblyName(args.Name).Name;
        var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrEmpty(location)) return null;

        var path = Path.Combine(location, name + ".dll");
        if (!File.Exists(path)) return null;

        try { return Assembly.LoadFrom(path); }
        catch (Exception) { return null; }
    }

    private void OnRhinoIdle(object sender, EventArgs e)
    {
        // Only run once
        RhinoApp.Idle -= OnRhinoIdle;

        LoadToolbar();
    }

    /// <summary>
    /// Internal so the toolbar command can call it again to retry.
    /// </summary>
    internal void LoadToolbar()
    {
        // The plugin assembly's own folder, where DevilFruit.rui is expected.
        var pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        var ruiPath = Path.Combine(pluginFolder, "DevilFruit.rui");

        if (!File.Exists(ruiPath))
        {
            RhinoApp.WriteLine("DevilFruit: toolbar file not found at {0}", ruiPath);
            return;
        }

        // Toolbar file already loaded
        var file = RhinoApp.ToolbarFiles.FindByName("DevilFruit", true);

        if (file != null)
            return;

        // Open toolbar file
        var tb = RhinoApp.ToolbarFiles.Open(ruiPath);

        if (tb != null)
        {
            // Show the first group
            var group = tb.GetGroup(0);
            if (group != null)
                group.Visible = true;
        }
    }
}
