/*
 * Hosts an email drafting window that runs a voice session with an EmailCrafterWorker and reads
 * drafts aloud through a TextToSpeechWorker. Switching the toggle on creates a worker, wires its
 * events and connects. When the worker reports "Connected", the window sends an opening prompt
 * built from the original email chain. Spoken and unspoken text from the model collects in two
 * StringBuilders. Each new fragment rescans its builder for an <EMAIL> block, and a match is shown
 * in a result panel. OnClosing holds back the close until the worker has disconnected, then
 * releases the player, the transcript window and the temporary audio file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevilFruit;
using DevilFruit.WorkerClasses;

namespace DevilFruit
{
    public partial class EmailCrafterWindow : Window
    {
        /// <summary>
        /// Settings passed in by the caller; only ApiKey and VoiceName are read, and they are read
        /// again on each session start and each Listen click.
        /// </summary>
        private readonly DevilFruitSettings _settings;
        private MediaPlayer? _mediaPlayer;
        /// <summary>
        /// Path of the WAV file now playing; null when nothing is playing or the file has been
        /// removed.
        /// </summary>
        private string? _tempAudioFile;
        private bool _isPlayingAudio;
        private EmailCrafterWorker? _crafterWorker;
        private ConversationTranscriptWindow? _transcriptWindow;
        /// <summary>
        /// Unspoken model text and spoken transcript, kept apart so each gets its own scan for an
        /// &lt;EMAIL&gt; block; both are recreated at each session start.
        /// </summary>
        private StringBuilder? _crafterThoughtLogBuilder;
        private StringBuilder? _crafterTranscriptLogBuilder;
        /// <summary>
        /// Set once the worker has disconnected during closing, so the second Close pass goes
        /// straight to cleanup.
        /// </summary>
        private bool _isClosingSafe;
        /// <summary>
        /// Speaker whose header was written last to the transcript; a new "Name: " header is
        /// written only when this changes.
        /// </summary>
        private string _currentSpeaker = "System";

        public EmailCrafterWindow(DevilFruitSettings settings)
        {
            _settings = settings;
            InitializeComponent();
        }

        /// <summary>
        /// Runs when the toggle is clicked; IsChecked already holds the new state, so true means a
        /// session is being started and false means it is being stopped.
        /// </summary>
        private async void OnCrafterToggleClicked(object sender, RoutedEventArgs e)
        {
            if (CrafterToggleButton.IsChecked == true)
            {
                // Turning it ON
                string? apiKey = _settings.ApiKey;
                if (string.IsNullOrWhiteSpace(apiKey))
                {
                    // Undoes the click so the button does not show a session that never started.
                    CrafterToggleButton.IsChecked = false;
                    new ApiKeyErrorWindow { Owner = this }.ShowDialog();
                    return;
                }

                // Show transcript window
                if (_transcriptWindow == null)
                {
                    // The transcript window is created once and then reused, so these handlers are
                    // attached a single time; OnClosing detaches them.
                    _transcriptWindow = new ConversationTranscriptWindow();
                    _transcriptWindow.Owner = this;
                    _transcriptWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                    var workArea = SystemParameters.WorkArea;
                    // Centres a 700-unit span across the work area and sets the top 420 units
                    // above its bottom; with a work area 1920 wide and 1040 high at the origin,
                    // Left is 610 and Top is 620.
                    _transcriptWindow.Left = workArea.Left + (workArea.Width - 700) / 2;
                    _transcriptWindow.Top = workArea.Bottom - 400 - 20;

                    _transcriptWindow.UserTextSubmitted += OnUserTextSubmitted;
                    _transcriptWindow.IsMutedChanged += OnTranscriptWindowIsMutedChanged;
                    _transcriptWindow.TranscriptClosed += OnTranscriptClosed;
                }
                _transcriptWindow.SetText("Connecting to Email Crafter...\n");
                _transcriptWindow.Show();

                CrafterToggleButton.Content = "Stop";

                _crafterThoughtLogBuilder = new StringBuilder();
                _crafterTranscriptLogBuilder = new StringBuilder();

                _crafterWorker = new EmailCrafterWorker(apiKey, _settings.VoiceName);
                // The worker takes the mute state the transcript window already has; later changes
                // reach it through OnTranscriptWindowIsMutedChanged.
                _crafterWorker.IsMuted = _transcriptWindow.IsMuted;
                _crafterWorker.IsNyxSpeakingChanged += (isNyxSpeaking) =>
                {
                    // Worker events go through the Dispatcher before any control is touched, as
                    // the worker may raise them off the UI thread.
                    Dispatcher.InvokeAsync(() =>
                    {
                        if (_transcriptWindow != null)
                        {
                            _transcriptWindow.IsNyxSpeaking = isNyxSpeaking;
                        }
                    });
                };
                
                // Unspoken model text is never shown; it is only scanned for a finished email.
                _crafterWorker.TextReceived += (text) => 
                {
                    _crafterThoughtLogBuilder!.Append(text);
                    CheckForEmailExtraction(_crafterThoughtLogBuilder);
                };
                _crafterWorker.Interrupted += () =>
                {
                    // An interrupted turn drops both logs, so half of an <EMAIL> block from the
                    // cut-off reply cannot join with later text into a false match.
                    _crafterThoughtLogBuilder!.Clear();
                    _crafterTranscriptLogBuilder!.Clear();
                    Dispatcher.InvokeAsync(() => _transcriptWindow?.AppendText(" ... [Interrupted]"));
                };
                
                // Reset so the first spoken fragment of this session gets a "Nyx: " header.
                _currentSpeaker = "System";
                _crafterWorker.TranscriptionReceived += (text) => 
                {
                    _crafterTranscriptLogBuilder!.Append(text);
                    CheckForEmailExtraction(_crafterTranscriptLogBuilder);
                    Dispatcher.InvokeAsync(() => 
                    {
                        // Fragments from the same speaker run on with no separator; for "Hel" then
                        // "lo", the transcript gets "\n\nNyx: Hel" and then "lo".
                        if (_currentSpeaker != "Nyx")
                        {
                            _transcriptWindow.AppendText("\n\nNyx: ");
                            _currentSpeaker = "Nyx";
                        }
                        _transcriptWindow.AppendText(text ?? "");
                    });
                };
                _crafterWorker.UserTranscriptionReceived += (text) => 
                {
                    Dispatcher.InvokeAsync(() => 
                    {
                        if (_currentSpeaker != "User")
                        {
                            _transcriptWindow.AppendText("\n\nUser: ");
                            _currentSpeaker = "User";
                        }
                        _transcriptWindow.AppendText(text ?? "");
                    });
                };
                _crafterWorker.StatusChanged += (status) => 
                {
                    Dispatcher.InvokeAsync(() => 
                    {
                        if (status == "Connected") 
                        {
                            _transcriptWindow.AppendText("Connected. Start speaking...\n");
                            _transcriptWindow.AppendText("[System] Started new email drafting session.");
                            _currentSpeaker = "System";
                            
                            // The opening prompt includes the pasted chain only when
                            // OriginalEmailTextBox has non-blank text; otherwise the model is
                            // asked to find out what email to draft.
                            string chain = OriginalEmailTextBox.Text;
                            string prompt;
                            if (string.IsNullOrWhiteSpace(chain))
                            {
                                prompt = "Please introduce yourself and ask me what kind of email we are drafting today.";
                            }
                            else
                            {
                                prompt = "Here is the email chain we are replying to:\n\n" + chain + "\n\nPlease introduce yourself and ask me how I would like to reply to this.";
                            }
                            
                            // Sent without awaiting; a failed send is not caught here.
                            _ = _crafterWorker!.SendPromptTextAsync(prompt);
                        }
                        else if (status == "Disconnected") 
                        {
                            _transcriptWindow.AppendText("\nDisconnected.\n");
                            // A drop from the worker's side puts the toggle back to off, so the
                            // next click starts a fresh session.
                            CrafterToggleButton.IsChecked = false;
                            CrafterToggleButton.Content = "🎙️";
                        }
                    });
                };
                _crafterWorker.Error += (error) => 
                {
                    Dispatcher.InvokeAsync(() => 
                    {
                        _transcriptWindow.AppendText($"\n[Error]: {error}\n");
                    });
                };

                // Only the connection is awaited here; the rest of the session is driven by the
                // event handlers above.
                await _crafterWorker.ConnectAsync();
            }
            else
            {
                // Turning it OFF
                CrafterToggleButton.Content = "🎙️";
                if (_transcriptWindow != null)
                {
                    // Hidden rather than closed, so the same window and its handlers serve the
                    // next session.
                    _transcriptWindow.Hide();
                }
                if (_crafterWorker != null)
                {
                    await _crafterWorker.DisconnectAsync();
                    // Cleared so the mute handler and OnClosing see no live session.
                    _crafterWorker = null;
                }
            }
        }

        /// <summary>
        /// Typed text is dropped without notice when no worker is connected.
        /// </summary>
        private void OnUserTextSubmitted(object? sender, string text)
        {
            if (_crafterWorker != null && _crafterWorker.IsConnected)
            {
                Dispatcher.InvokeAsync(() => 
                {
                    // Lines typed in a row share one "User (Text): " header and each begins on a
                    // new line.
                    if (_currentSpeaker != "User (Text)")
                    {
                        _transcriptWindow!.AppendText("\n\nUser (Text): ");
                        _currentSpeaker = "User (Text)";
                    }
                    else
                    {
                        _transcriptWindow!.AppendText("\n");
                    }
                    _transcriptWindow.AppendText(text ?? "");
                });
                _ = _crafterWorker.SendPromptTextAsync(text);
            }
        }

        private void OnTranscriptWindowIsMutedChanged(object? sender, bool isMuted)
        {
            if (_crafterWorker != null)
            {
                _crafterWorker.IsMuted = isMuted;
            }
        }

        /// <summary>
        /// Closing the transcript ends the session the same way the toggle does, but only while the
        /// toggle is on.
        /// </summary>
        private async void OnTranscriptClosed(object? sender, EventArgs e)
        {
            if (CrafterToggleButton.IsChecked == true)
            {
                CrafterToggleButton.IsChecked = false;
                CrafterToggleButton.Content = "🎙️";
                if (_crafterWorker != null)
                {
                    await _crafterWorker.DisconnectAsync();
                    _crafterWorker = null;
                }
            }
        }

        private void OnCopyCrafterEmailClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(CrafterResultTextBox.Text))
            {
                Clipboard.SetText(CrafterResultTextBox.Text);
            }
        }

        private void OnUseCrafterEmailClick(object sender, RoutedEventArgs e)
        {
            CraftedEmailTextBox.Text = CrafterResultTextBox.Text;
            CrafterResultBorder.Visibility = Visibility.Collapsed;
        }
        private void CheckForEmailExtraction(StringBuilder builder)
        {
            string logText = builder.ToString();
            // Match the first non-empty <EMAIL>...</EMAIL> block, lazily and across lines, with the
            // surrounding whitespace dropped. The builder holds every fragment received since the
            // last clear, so a tag split across several fragments still matches once its closing
            // tag arrives.
            var match = Regex.Matches(logText, @"<EMAIL>\s*(.*?)\s*</EMAIL>", RegexOptions.Singleline | RegexOptions.IgnoreCase)
                .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m.Groups[1].Value)) ?? Match.Empty;
            // Match.Empty is never successful, so no match or only empty blocks end the method
            // here.
            if (match.Success)
            {
                string extractedEmail = match.Groups[1].Value.Trim();
                // Empty blocks are passed over above and leave the logs as they are.
                if (string.IsNullOrWhiteSpace(extractedEmail)) return;

                // Shows the draft in the result panel; OnUseCrafterEmailClick then copies it into
                // the editable box.
                Dispatcher.InvokeAsync(() =>
                {
                    CrafterResultBorder.Visibility = Visibility.Visible;
                    CrafterResultTextBox.Text = extractedEmail;
                });

                // Clear logs so the same email block doesn't match again
                _crafterThoughtLogBuilder!.Clear();
                // Both logs are cleared, whichever one held the match.
                _crafterTranscriptLogBuilder!.Clear();
            }
        }
        /// <summary>
        /// The same menu item starts and stops playback; a click during playback only stops it.
        /// </summary>
        private async void OnListenClick(object sender, RoutedEventArgs e)
        {
            if (_isPlayingAudio)
            {
                StopAudioPlayback();
                return;
            }

            // The selected text is read if there is any, and the whole draft otherwise.
            string textToRead = CraftedEmailTextBox.SelectedText;
            if (string.IsNullOrWhiteSpace(textToRead))
            {
                textToRead = CraftedEmailTextBox.Text;
            }

            if (string.IsNullOrWhiteSpace(textToRead)) return;

            string? apiKey = _settings.ApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                new ApiKeyErrorWindow { Owner = this }.ShowDialog();
                return;
            }

            try
            {
                ListenMenuItem.Header = "Generating...";
                ListenMenuItem.IsEnabled = false;

                // A new speech worker is made on every click, with the voice from the settings as
                // they are now.
                var tts = new TextToSpeechWorker(apiKey, _settings.VoiceName);
                byte[]? audioData = await tts.GenerateAudioAsync(textToRead);

                if (audioData == null || audioData.Length == 0)
                {
                    MessageBox.Show("No audio was returned from the model.", "DevilFruit Email Crafter",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    ResetListenButton();
                    return;
                }

                // Each playback writes a uniquely named WAV in the temp folder; StopAudioPlayback
                // or OnClosing deletes it.
                _tempAudioFile = Path.Combine(Path.GetTempPath(), $"tts_{Guid.NewGuid()}.wav");
                File.WriteAllBytes(_tempAudioFile, audioData);

                // The player is created on first use and kept; the MediaEnded handler is therefore
                // attached a single time.
                if (_mediaPlayer == null)
                {
                    _mediaPlayer = new MediaPlayer();
                    _mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
                }

                _mediaPlayer.Open(new Uri(_tempAudioFile));
                _mediaPlayer.Play();
                _isPlayingAudio = true;

                ListenMenuItem.Header = "Stop";
                ListenMenuItem.IsEnabled = true;
            }
            catch (Exception ex)
            {
                if (IsApiKeyError(ex))
                {
                    new ApiKeyErrorWindow { Owner = this }.ShowDialog();
                }
                else
                {
                    MessageBox.Show($"Failed to generate speech:\n{ex.Message}", "DevilFruit Email Crafter",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                ResetListenButton();
            }
        }

        /// <summary>
        /// The player is stopped and closed before its file is deleted. The playing flag is
        /// cleared, so the next Listen click starts new audio.
        /// </summary>
        private void StopAudioPlayback()
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.Stop();
                _mediaPlayer.Close();
            }
            _isPlayingAudio = false;
            ResetListenButton();
            DeleteTempAudioFile();
        }

        private void MediaPlayer_MediaEnded(object? sender, EventArgs e)
        {
            StopAudioPlayback();
        }

        private void ResetListenButton()
        {
            ListenMenuItem.Header = "Listen";
            ListenMenuItem.IsEnabled = true;
        }

        private void DeleteTempAudioFile()
        {
            if (!string.IsNullOrEmpty(_tempAudioFile) && File.Exists(_tempAudioFile))
            {
                // A failed delete is ignored, and the path is still cleared.
                try { File.Delete(_tempAudioFile); } catch { }
            }
            _tempAudioFile = null;
        }

        /// <summary>
        /// Case-insensitive substring tests on the message, then the same tests on each inner
        /// exception down the chain. A message such as "Request failed with status 403" returns
        /// true, and so does any message containing "401" or "403" anywhere in it.
        /// </summary>
        private static bool IsApiKeyError(Exception ex)
        {
            if (ex is null)
                return false;

            string message = ex.Message ?? string.Empty;
            if (message.IndexOf("API key", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("UNAUTHENTICATED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("401", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("403", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return ex.InnerException is not null && IsApiKeyError(ex.InnerException);
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Whitespace-only drafts are not copied, but the window still closes.
            if (!string.IsNullOrWhiteSpace(CraftedEmailTextBox.Text))
            {
                Clipboard.SetText(CraftedEmailTextBox.Text);
            }
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override async void OnClosing(CancelEventArgs e)
        {
            // The first pass cancels the close and disables the window while the worker
            // disconnects. It then queues a second Close, which passes this check because
            // _isClosingSafe is set.
            if (_crafterWorker != null && !_isClosingSafe)
            {
                e.Cancel = true;
                IsEnabled = false;
                await _crafterWorker.DisconnectAsync();
                _crafterWorker = null;
                _isClosingSafe = true;
                Dispatcher.InvokeAsync(() => Close());
                return;
            }

            if (_mediaPlayer != null)
            {
                _mediaPlayer.Stop();
                _mediaPlayer.Close();
            }
            if (_transcriptWindow != null)
            {
                // Detached before the reference is dropped, so the transcript window no longer
                // calls into this window.
                _transcriptWindow.UserTextSubmitted -= OnUserTextSubmitted;
                _transcriptWindow.IsMutedChanged -= OnTranscriptWindowIsMutedChanged;
                _transcriptWindow.TranscriptClosed -= OnTranscriptClosed;
                _transcriptWindow = null;
            }
            DeleteTempAudioFile();
            base.OnClosing(e);
        }
    }
}
