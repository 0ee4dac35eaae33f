/*
 * Shows a running conversation transcript in a draggable window, takes typed messages and works
 * out a mute state for voice input. Typed text goes out through UserTextSubmitted. IsMuted is
 * derived from three flags: hold-to-talk mode chosen in the combo box, Left Alt held, and
 * IsNyxSpeaking set by the owner; each change to any of them raises IsMutedChanged with the
 * recomputed value. Closing only hides the window and raises TranscriptClosed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DevilFruit
{
    public partial class ConversationTranscriptWindow : Window
    {
        private bool _isPttMode = false;
        private bool _isHoldingPtt = false;
        private bool _isNyxSpeaking = false;

        public event EventHandler<string> UserTextSubmitted;
        public event EventHandler<bool> IsMutedChanged;

        public bool IsNyxSpeaking
        {
            get => _isNyxSpeaking;
            set
            {
                if (_isNyxSpeaking != value)
                {
                    _isNyxSpeaking = value;
                    IsMutedChanged?.Invoke(this, IsMuted);
                }
            }
        }

        /// <summary>
        /// True only in hold-to-talk mode while Nyx is speaking and the key is not held; in
        /// hold-to-talk with Nyx speaking, Left Alt down gives false and releasing it gives true.
        /// Outside hold-to-talk it is always false.
        /// </summary>
        public bool IsMuted => _isPttMode && !_isHoldingPtt && _isNyxSpeaking;

        public ConversationTranscriptWindow()
        {
            InitializeComponent();
        }

        public event EventHandler TranscriptClosed;

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides rather than closes, so the same window and its transcript can be shown again.
            this.Hide();
            TranscriptClosed?.Invoke(this, EventArgs.Empty);
        }

        public void AppendText(string text)
        {
            // Queued to the window's dispatcher so it can be called from any thread; queued calls
            // run in the order they were made.
            Dispatcher.InvokeAsync(() =>
            {
                TranscriptTextBlock.Text += text;
                TranscriptScrollViewer.ScrollToEnd();
            });
        }

        public void SetText(string text)
        {
            Dispatcher.InvokeAsync(() =>
            {
                TranscriptTextBlock.Text = text;
                TranscriptScrollViewer.ScrollToEnd();
            });
        }

        private void VoiceModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is still loading, before this field is
            // assigned.
            if (VoiceModeComboBox == null) return;
            // Switching mode also drops any held-key state, and listeners are told the new mute
            // value.
            _isPttMode = VoiceModeComboBox.SelectedIndex == 1; // Index 1 is Hold to Talk
            _isHoldingPtt = false;
            IsMutedChanged?.Invoke(this, IsMuted);
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            SubmitText();
        }

        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so Enter does nothing further in the text box once the text is
                // sent.
                e.Handled = true;
                SubmitText();
            }
        }

        private void SubmitText()
        {
            string text = InputTextBox.Text?.Trim();
            // Whitespace-only input is neither sent nor cleared from the box.
            if (!string.IsNullOrEmpty(text))
            {
                UserTextSubmitted?.Invoke(this, text);
                InputTextBox.Text = string.Empty;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Left Alt is ignored while typing so it does not act as push-to-talk in the text box.
            // WPF reports Alt as a system key, with the key itself in SystemKey.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.LeftAlt && !InputTextBox.IsKeyboardFocused)
            {
                // IsRepeat filters key auto-repeat while Alt stays down, so a hold starts once per
                // press.
                if (_isPttMode && !_isHoldingPtt && !e.IsRepeat)
                {
                    _isHoldingPtt = true;
                    IsMutedChanged?.Invoke(this, IsMuted);
                    e.Handled = true;
                }
            }
        }

        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.LeftAlt && !InputTextBox.IsKeyboardFocused)
            {
                // Key-up is consumed only when it ends a hold that the key-down handler started.
                if (_isPttMode && _isHoldingPtt)
                {
                    _isHoldingPtt = false;
                    IsMutedChanged?.Invoke(this, IsMuted);
                    e.Handled = true;
                }
            }
        }
    }
}
