/*
 * Rhino command that opens the configured generated-images folder in the system file browser,
 * creating the folder first if needed.
 */
using System.Diagnostics;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace DevilFruit;

public class DF_OpenSaveImagesFolderCommand : Command
{
    public DF_OpenSaveImagesFolderCommand()
    {
        Instance = this;
    }

    public static DF_OpenSaveImagesFolderCommand Instance { get; private set; }

    public override string EnglishName => "DF_OpenSaveImagesFolder";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var settings = DevilFruitPlugin.Instance.PluginSettings;
        var folder = settings.SaveFolder;

        // A blank or whitespace path is reported and returns Failure before the file system is
        // touched.
        if (string.IsNullOrWhiteSpace(folder))
        {
            RhinoApp.WriteLine("Save images folder is not set. Please configure it in DevilFruit Settings.");
            return Result.Failure;
        }

        // Recreates the folder if it was deleted after settings were loaded; an existing folder is
        // left as is.
        Directory.CreateDirectory(folder);

        Process.Start(new ProcessStartInfo
        {
            FileName = folder,
            UseShellExecute = true,
            Verb = "open"
        });

        return Result.Success;
    }
}
