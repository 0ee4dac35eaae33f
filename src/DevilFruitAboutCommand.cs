/*
 * Rhino command that shows DevilFruitToolbarHelpWindow and keeps at most one such window open.
 * RunCommand queues the work on the WPF dispatcher when an application exists and returns Success
 * at once; otherwise it shows the window directly.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace DevilFruit
{
    public class DevilFruitAboutCommand : Command
    {
        public DevilFruitAboutCommand()
        {
            Instance = this;
        }

        public static DevilFruitAboutCommand Instance { get; private set; }

        public override string EnglishName => "DevilFruit_About";

        private DevilFruitToolbarHelpWindow _window;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher != null)
            {
                app.Dispatcher.BeginInvoke((Action)ShowOrActivateWindow);
            }
            else
            {
                ShowOrActivateWindow();
            }
            return Result.Success;
        }

        private void ShowOrActivateWindow()
        {
            if (_window != null && _window.IsVisible)
            {
                _window.Activate();
                _window.Topmost = true;
                return;
            }

            _window = new DevilFruitToolbarHelpWindow();
            // Clearing the field on close makes the next run build a new window instead of
            // touching a closed one.
            _window.Closed += (s, e) => _window = null;
            _window.Show();
            _window.Activate();
        }
    }
}
