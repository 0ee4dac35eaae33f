/*
 * Rhino command that shows the settings window modally over the shared plugin settings.
 */
using Rhino;
using Rhino.Commands;

namespace DevilFruit;

public class DevilFruitSettingsCommand : Command
{
    public DevilFruitSettingsCommand()
    {
        Instance = this;
    }

    public static DevilFruitSettingsCommand Instance { get; private set; }

    public override string EnglishName => "DevilFruitSettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var settings = DevilFruitPlugin.Instance.PluginSettings;
        var dialog = new SettingsWindow(settings);
        // ShowDialog returns a nullable bool; only true counts as Success, while false or null
        // gives Cancel.
        return dialog.ShowDialog() == true ? Result.Success : Result.Cancel;
    }
}
