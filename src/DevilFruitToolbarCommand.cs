/*
 * Rhino command that toggles the visibility of the first group in the plugin's toolbar file,
 * loading the file first if it is not open.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace DevilFruit;

public class DevilFruitToolbarCommand : Command
{
    public DevilFruitToolbarCommand()
    {
        Instance = this;
    }

    public static DevilFruitToolbarCommand Instance { get; private set; }

    public override string EnglishName => "DevilFruitToolbar";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var file = RhinoApp.ToolbarFiles.FindByName("DevilFruit", true);

        if (file == null)
        {
            RhinoApp.WriteLine("DevilFruit toolbar file not found. Reloading...");

            // The plugin gets one reload attempt; if the second lookup also fails, the command
            // ends with Failure.
            DevilFruitPlugin.Instance.LoadToolbar();

            file = RhinoApp.ToolbarFiles.FindByName("DevilFruit", true);

            if (file == null)
            {
                RhinoApp.WriteLine("Could not load DevilFruit toolbar.");
                return Result.Failure;
            }
        }

        var group = file.GetGroup(0);

        // Each run flips visibility, so running it twice restores the original state.
        if (group != null)
            group.Visible = !group.Visible;

        return Result.Success;
    }
}
