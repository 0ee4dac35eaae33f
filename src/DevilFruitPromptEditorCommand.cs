/*
 * Rhino command that shows one modeless prompt editor window at a time, activating the visible one
 * instead of creating another.
 */
using Rhino;
using Rhino.Commands;

namespace DevilFruit;

public class DevilFruitPromptEditorCommand : Command
{
    private PromptEditorWindow _window;

    public DevilFruitPromptEditorCommand()
    {
        Instance = this;
    }

    public static DevilFruitPromptEditorCommand Instance { get; private set; }

    public override string EnglishName => "DevilFruitPromptEditor";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_window != null && _window.IsVisible)
        {
            _window.Activate();
            return Result.Success;
        }

        var storage = new PromptStorage(DevilFruitPlugin.Instance.Settings);
        var settings = DevilFruitPlugin.Instance.PluginSettings;

        _window = new PromptEditorWindow(storage, settings);
        // Nulling the field on close lets the next run build a new window and a new PromptStorage.
        _window.Closed += (s, e) => _window = null;
        _window.Show();

        return Result.Success;
    }
}
