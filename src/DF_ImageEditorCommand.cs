/*
 * Rhino command that keeps at most one image editor window open, bringing an existing one forward
 * instead of creating another.
 */
using Rhino;
using Rhino.Commands;

namespace DevilFruit;

public class DF_ImageEditorCommand : Command
{
    private ImageEditorWindow _window;

    public DF_ImageEditorCommand()
    {
        Instance = this;
    }

    public static DF_ImageEditorCommand Instance { get; private set; }

    public override string EnglishName => "DF_ImageEditor";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_window != null && _window.IsVisible)
        {
            _window.Activate();
            return Result.Success;
        }

        var settings = DevilFruitPlugin.Instance.PluginSettings;
        var storage = new PromptStorage(DevilFruitPlugin.Instance.Settings);

        _window = new ImageEditorWindow(settings, storage);
        // Clearing the field on close lets the next run build a fresh window with a new
        // PromptStorage.
        _window.Closed += (s, e) => _window = null;
        _window.Show();

        return Result.Success;
    }
}
