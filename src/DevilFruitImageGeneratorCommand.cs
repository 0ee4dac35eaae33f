/*
 * Rhino command that shows a single modeless image generator window, reactivating it if it is
 * already visible rather than opening a second one.
 */
using Rhino;
using Rhino.Commands;

namespace DevilFruit;

public class DevilFruitImageGeneratorCommand : Command
{
    private ImageGeneratorWindow _window;

    public DevilFruitImageGeneratorCommand()
    {
        Instance = this;
    }

    public static DevilFruitImageGeneratorCommand Instance { get; private set; }

    public override string EnglishName => "DevilFruit_Image_Generator";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (_window != null && _window.IsVisible)
        {
            _window.Activate();
            return Result.Success;
        }

        var settings = DevilFruitPlugin.Instance.PluginSettings;
        var storage = new PromptStorage(DevilFruitPlugin.Instance.Settings);

        _window = new ImageGeneratorWindow(settings, storage);
        // Dropping the reference on close lets the next run create a new window with a new
        // PromptStorage.
        _window.Closed += (s, e) => _window = null;
        _window.Show();

        return Result.Success;
    }
}
