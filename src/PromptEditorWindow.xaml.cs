/*
 * Dialog for picking, editing, saving and deleting named prompts kept in PromptStorage. The combo
 * box lists the stored names, and the two text boxes show the chosen name and its text. Choosing
 * an entry loads it into the text boxes and records its name in the settings, and the constructor
 * reselects that recorded name. OK saves under the typed name and exposes the text as PromptText
 * before closing; Cancel closes with PromptText left unset.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevilFruit
{
    public partial class PromptEditorWindow : Window
    {
        private readonly PromptStorage _storage;
        private readonly DevilFruitSettings _settings;

        public string PromptText { get; private set; }

        public PromptEditorWindow(PromptStorage storage, DevilFruitSettings settings)
        {
            _storage = storage;
            _settings = settings;

            InitializeComponent();
            RefreshSavedPrompts();

            // Restore last selected prompt from settings
            var lastName = _settings.SelectedPromptName;
            if (!string.IsNullOrEmpty(lastName))
            {
                // A remembered name that is no longer in the list leaves nothing selected.
                SavedPromptsComboBox.SelectedItem = lastName;
            }
        }

        private void RefreshSavedPrompts()
        {
            var names = _storage.GetPromptNames();
            SavedPromptsComboBox.ItemsSource = names;
        }

        private void OnSavedPromptSelected(object sender, SelectionChangedEventArgs e)
        {
            // The cast yields null when nothing is selected, as after the list is reloaded by a
            // delete, and the handler then does nothing.
            var name = SavedPromptsComboBox.SelectedItem as string;
            if (name != null)
            {
                var text = _storage.GetPrompt(name);
                // GetPrompt returns null when no text is stored under the name, and the text boxes
                // and remembered selection then stay as they were.
                if (text != null)
                {
                    PromptNameTextBox.Text = name;
                    PromptTextBox.Text = text;
                    // persist selection
                    _settings.SelectedPromptName = name;
                }
            }
        }

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            var name = PromptNameTextBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Please enter a name for the prompt.", "DevilFruit Prompt Editor", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the name is trimmed; the text is stored as typed. A name already in the index
            // keeps its place and only its text is replaced.
            _storage.SavePrompt(name, PromptTextBox.Text ?? string.Empty);
            // Reloading the names before reselecting lets a newly added name be found in the combo
            // box.
            RefreshSavedPrompts();
            SavedPromptsComboBox.SelectedItem = name;
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            var name = SavedPromptsComboBox.SelectedItem as string;
            if (name != null)
            {
                // The text boxes are cleared, and the list is then reloaded so the deleted name
                // disappears.
                _storage.DeletePrompt(name);
                PromptNameTextBox.Text = string.Empty;
                PromptTextBox.Text = string.Empty;
                RefreshSavedPrompts();
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Save the current prompt if OK is clicked
            var name = PromptNameTextBox.Text?.Trim();
            if (!string.IsNullOrEmpty(name))
            {
                _storage.SavePrompt(name, PromptTextBox.Text ?? string.Empty);
                _settings.SelectedPromptName = name;
            }

            // PromptText is taken from the text box even when no name was typed and nothing was
            // saved.
            PromptText = PromptTextBox.Text;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
