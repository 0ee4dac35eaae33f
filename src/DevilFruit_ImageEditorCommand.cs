/*
 * Three Rhino commands. The first opens a single modeless image editor window, or brings the open
 * one to the front. The other two open the configured save folder and the viewport capture folder
 * in the system shell, creating each folder first.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using System.IO;
using System.Windows;

namespace DevilFruit
{
    public class DevilFruit_ImageEditorCommand : Command
    {
        public DevilFruit_ImageEditorCommand()
        {
            Instance = this;
        }

        public static DevilFruit_ImageEditorCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_ImageEditor";

        /// <summary>
        /// Holds the one open editor window; the Closed handler below sets it back to null so the
        /// next run creates a new window.
        /// </summary>
        private ImageEditorWindow _window;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A window that is still referenced but no longer visible is replaced with a new one.
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                return Result.Success;
            }

            var settings = DevilFruitPlugin.Instance.PluginSettings;
            // A new PromptStorage is built from the plugin's settings object on every run that
            // creates a window.
            var promptStorage = new PromptStorage(DevilFruitPlugin.Instance.Settings);
            _window = new ImageEditorWindow(settings, promptStorage);
            _window.Closed += (s, e) => _window = null;
            // Show opens the window without blocking, so Rhino stays usable while the editor is
            // open.
            _window.Show();
            return Result.Success;
        }
    }

    public class DevilFruit_OpenSaveImagesFolderCommand : Command
    {
        public DevilFruit_OpenSaveImagesFolderCommand()
        {
            Instance = this;
        }

        public static DevilFruit_OpenSaveImagesFolderCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_OpenSaveImagesFolder";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = DevilFruitPlugin.Instance.PluginSettings;
            string saveFolder = settings.SaveFolder;

            // An empty or whitespace-only path is rejected before any file system call.
            if (string.IsNullOrWhiteSpace(saveFolder))
            {
                RhinoApp.WriteLine("Save images folder is not set. Please configure it in DevilFruit Settings.");
                return Result.Failure;
            }

            // CreateDirectory creates any missing parent folders and does nothing when the folder
            // exists, so the shell always has a folder to open.
            Directory.CreateDirectory(saveFolder);
            // UseShellExecute set to true lets the shell open the folder path in the file browser
            // instead of trying to run it as a program.
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = saveFolder,
                UseShellExecute = true,
                Verb = "open"
            };
            System.Diagnostics.Process.Start(startInfo);
            return Result.Success;
        }
    }

    public class DevilFruit_OpenViewportCapturedImagesFolderCommand : Command
    {
        public DevilFruit_OpenViewportCapturedImagesFolderCommand()
        {
            Instance = this;
        }

        public static DevilFruit_OpenViewportCapturedImagesFolderCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_OpenViewportCapturedImagesFolder";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = DevilFruitPlugin.Instance.PluginSettings;
            string screenCaptureFolder = settings.ScreenCaptureFolder;

            if (string.IsNullOrWhiteSpace(screenCaptureFolder))
            {
                RhinoApp.WriteLine("Viewport captured images folder is not set. Please configure it in DevilFruit Settings.");
                return Result.Failure;
            }

            // The folder is created first for the same reason as in the save folder command, so
            // opening it cannot fail on a missing path.
            Directory.CreateDirectory(screenCaptureFolder);
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = screenCaptureFolder,
                UseShellExecute = true,
                Verb = "open"
            };
            System.Diagnostics.Process.Start(startInfo);
            return Result.Success;
        }
    }
}
