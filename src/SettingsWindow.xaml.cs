/*
 * Dialog that copies the DevilFruitSettings values into its controls on construction and writes
 * them back only when OK is pressed, so Cancel leaves the settings as they were. The API key sits
 * in a password box. Holding the eye button swaps in a plain text box with the same value and
 * swaps back on release, copying the value each way so edits made in either box carry over. The
 * two browse buttons open folder pickers that start at the current text. The default button resets
 * the folder fields and the checkbox but leaves the API key alone.
 */
using System.Windows;
using Windows = System.Windows;
using Forms = System.Windows.Forms;

namespace DevilFruit
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly DevilFruitSettings _settings;

        public SettingsWindow(DevilFruitSettings settings)
        {
            _settings = settings;
            InitializeComponent();
            LoadSettings();
        }

        private void LoadSettings()
        {
            ApiKeyPasswordBox.Password = _settings.ApiKey;
            ScreenCaptureFolderTextBox.Text = _settings.ScreenCaptureFolder;
            SaveScreenCaptureCheckBox.IsChecked = _settings.SaveScreenCapture;
            SaveFolderTextBox.Text = _settings.SaveFolder;
        }

        private void OnSetToDefaultClick(object sender, RoutedEventArgs e)
        {
            ScreenCaptureFolderTextBox.Text = DevilFruitSettings.DefaultScreenCaptureFolder;
            SaveFolderTextBox.Text = DevilFruitSettings.DefaultSaveFolder;
            SaveScreenCaptureCheckBox.IsChecked = false;
        }

        private void OnEyeMouseDown(object sender, Windows.Input.MouseButtonEventArgs e)
        {
            // Show plain text when eye button is pressed
            ApiKeyTextBox.Text = ApiKeyPasswordBox.Password;
            ApiKeyPasswordBox.Visibility = Visibility.Collapsed;
            ApiKeyTextBox.Visibility = Visibility.Visible;
            // Capturing sends the button release to EyeButton even if the pointer has moved off
            // it, so the mouse-up handler still runs and hides the key again.
            Windows.Input.Mouse.Capture(EyeButton); // Capture mouse to track release properly
        }

        private void OnEyeMouseUp(object sender, Windows.Input.MouseButtonEventArgs e)
        {
            // Release capture and show password again
            Windows.Input.Mouse.Capture(null);
            // Copying back from the text box keeps any edit made while the key was shown in plain
            // text.
            ApiKeyPasswordBox.Password = ApiKeyTextBox.Text;
            ApiKeyTextBox.Visibility = Visibility.Collapsed;
            ApiKeyPasswordBox.Visibility = Visibility.Visible;
        }

        private void OnBrowseScreenCaptureFolderClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select Screen Capture Folder";
                // With an empty text box, the picker opens at its own starting folder.
                if (!string.IsNullOrEmpty(ScreenCaptureFolderTextBox.Text))
                    dialog.SelectedPath = ScreenCaptureFolderTextBox.Text;

                // Any result other than OK, such as cancelling the picker, leaves the text
                // unchanged.
                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    ScreenCaptureFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        private void OnBrowseFolderClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select Save Folder";
                if (!string.IsNullOrEmpty(SaveFolderTextBox.Text))
                    dialog.SelectedPath = SaveFolderTextBox.Text;

                if (dialog.ShowDialog() == Forms.DialogResult.OK)
                    SaveFolderTextBox.Text = dialog.SelectedPath;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // The key is read from whichever box is visible. After a mouse-up both boxes hold the
            // same value, so the text box only matters if OK is reached while it is still shown.
            _settings.ApiKey = ApiKeyPasswordBox.Visibility == Visibility.Visible 
                ? ApiKeyPasswordBox.Password 
                : ApiKeyTextBox.Text;
            _settings.ScreenCaptureFolder = ScreenCaptureFolderTextBox.Text;
            // IsChecked is a nullable bool, so comparing it with true turns an indeterminate or
            // null state into false.
            _settings.SaveScreenCapture = SaveScreenCaptureCheckBox.IsChecked == true;
            _settings.SaveFolder = SaveFolderTextBox.Text;

            // A caller using ShowDialog gets true here and false from Cancel, which tells it
            // whether the settings were changed.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
