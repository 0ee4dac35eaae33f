/*
 * Runs a spoken email-drafting conversation with a live model session, using NAudio for the
 * microphone and speaker. ConnectAsync opens the session with an audio-only, transcribed
 * configuration and a system instruction that asks for drafts between <EMAIL> tags, then starts
 * playback and capture and launches ReceiveLoopAsync without awaiting it. Microphone chunks go out
 * through WaveIn_DataAvailable, while the receive loop feeds returned PCM into the shared playback
 * buffer and raises events for text, transcriptions, interruptions and speaking state. IsConnected
 * gates every send and the loop; DisconnectAsync clears it, cancels the shared token and closes
 * the session, and CleanupAsync releases the devices and session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Google.GenAI;
using Google.GenAI.Types;

namespace DevilFruit.WorkerClasses
{
    public class EmailCrafterWorker : IAsyncDisposable
    {
        private const string LiveModel = "models/gemini-2.5-flash-native-audio-preview-12-2025";
        private readonly string _apiKey;
        private readonly Client _client;
        /// <summary>
        /// Holds the same object as _session. The typed reference is used only for disposal, and
        /// the dynamic one makes the send, receive and close calls, which bind at runtime and are
        /// cast to Task or LiveServerMessage.
        /// </summary>
        private IAsyncDisposable? _sessionBase;
        private dynamic? _session;
        private WaveInEvent? _waveIn;
        private WaveOutEvent? _waveOut;
        private BufferedWaveProvider? _waveProvider;
        /// <summary>
        /// A new source is created for each connection. Its token is shared by the sends and the
        /// receive loop, cancelled on disconnect and disposed in cleanup.
        /// </summary>
        private CancellationTokenSource? _cts;
        private bool _isNyxSpeaking = false;
        private readonly string _voiceName;

        public event Action<string>? TextReceived;
        public event Action<string>? TranscriptionReceived;
        public event Action<string>? UserTranscriptionReceived;
        public event Action<string>? StatusChanged;
        public event Action<string>? Error;
        public event Action? Interrupted;

        public bool IsConnected { get; private set; } = false;
        /// <summary>
        /// Checked for each captured chunk. While true, recording continues but the audio is
        /// dropped instead of queued.
        /// </summary>
        public bool IsMuted { get; set; } = false;
        /// <summary>
        /// True while model parts are arriving, false after a completed or interrupted turn. The
        /// setter raises IsNyxSpeakingChanged only on a real change, so many parts in one turn fire
        /// it once.
        /// </summary>
        public bool IsNyxSpeaking
        {
            get => _isNyxSpeaking;
            private set
            {
                if (_isNyxSpeaking != value)
                {
                    _isNyxSpeaking = value;
                    IsNyxSpeakingChanged?.Invoke(_isNyxSpeaking);
                }
            }
        }

        public event Action<bool>? IsNyxSpeakingChanged;

        /// <summary>
        /// Rejects a null, empty or whitespace key but does not connect. The voice name is only
        /// used later, as the prebuilt voice in ConnectAsync.
        /// </summary>
        public EmailCrafterWorker(string apiKey, string voiceName = "Zephyr")
        {
            _apiKey = !string.IsNullOrWhiteSpace(apiKey) ? apiKey : throw new ArgumentException("API key is required.");
            _voiceName = voiceName;
            // The default API endpoint lacks support for `systemInstruction` in BidiGenerateContentSetup for the 
            // Gemini Live Audio model, so we have to specifically set the API version to `v1beta`.
            _client = new Client(apiKey: _apiKey, httpOptions: new HttpOptions { ApiVersion = "v1beta" });
        }

        public async Task ConnectAsync()
        {
            // A second call while connected returns without opening another session.
            if (IsConnected) return;

            try
            {
                _cts = new CancellationTokenSource();

                // Transcription is enabled in both directions, so user speech and model speech
                // also arrive as text. When the context reaches 25600 tokens, the sliding window
                // compresses it toward 12800.
                var config = new LiveConnectConfig
                {
                    ResponseModalities = new List<Modality> { Modality.Audio },
                    OutputAudioTranscription = new AudioTranscriptionConfig(),
                    InputAudioTranscription = new AudioTranscriptionConfig(),
                    SystemInstruction = new Content
                    {
                        Parts = new List<Part>
                        {
                            new Part { Text = "You are an expert Email Crafter assistant brainstorming with a user via voice. You must help them draft, reply to, or refine an email. When you reach a finalized email draft, or at any time you wish to update the draft of the final email, you MUST output the raw email text between exactly <EMAIL> and </EMAIL> XML tags. Do not put audio or conversational text in these tags. Just the clean output email draft." }
                        }
                    },
                    SpeechConfig = new SpeechConfig
                    {
                        VoiceConfig = new VoiceConfig
                        {
                            PrebuiltVoiceConfig = new PrebuiltVoiceConfig
                            {
                                VoiceName = _voiceName
                            }
                        }
                    },
                    ContextWindowCompression = new ContextWindowCompressionConfig
                    {
                        TriggerTokens = 25600,
                        SlidingWindow = new SlidingWindow { TargetTokens = 12800 }
                    }
                };

                var session = await _client.Live.ConnectAsync(model: LiveModel, config: config).ConfigureAwait(false);
                _sessionBase = session;
                _session = session;

                // Playback format is 24 kHz, 16-bit mono, or 48000 bytes per second, so 20 seconds
                // is 960000 bytes. When the buffer is full, new samples are discarded instead of
                // throwing.
                _waveProvider = new BufferedWaveProvider(new WaveFormat(24000, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(20),
                    DiscardOnBufferOverflow = true
                };

                _waveOut = new WaveOutEvent();
                _waveOut.Init(_waveProvider);
                _waveOut.Play();

                // Capture is 16 kHz, 16-bit mono in 100 ms chunks, which is 3200 bytes per
                // DataAvailable. The rate must match the "rate=16000" MIME type sent in the
                // handler.
                _waveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = 100
                };
                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.StartRecording();

                // Recording starts before this line, so chunks captured earlier are dropped by the
                // handler's IsConnected check. The receive loop also requires IsConnected to be
                // true, so it must be set before the loop starts.
                IsConnected = true;
                StatusChanged?.Invoke("Connected");

                // Start receive loop in background
                _ = ReceiveLoopAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                // CleanupAsync releases whatever was created before the failure. Because
                // IsConnected stays false, a later DisconnectAsync returns early.
                IsConnected = false;
                Error?.Invoke($"Connection failed: {ex.Message}");
                await CleanupAsync();
            }
        }

        /// <summary>
        /// Exceptions are caught inside this async void handler. The buffer is copied because
        /// e.Buffer can be longer than BytesRecorded.
        /// </summary>
        private async void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            if (!IsConnected || _session == null || IsMuted) return;

            try
            {
                byte[] buffer = new byte[e.BytesRecorded];
                Array.Copy(e.Buffer, buffer, e.BytesRecorded);

                var param = new LiveSendRealtimeInputParameters
                {
                    Media       = new Blob { MimeType = "audio/pcm;rate=16000", Data = buffer }
                };

                await (Task)_session.SendRealtimeInputAsync(param, _cts!.Token);
            }
            catch (Exception ex)
            {
                // Failures whose message contains "CloseReceived" are swallowed silently; any
                // other failure is reported through Error.
                if (!ex.Message.Contains("CloseReceived"))
                    Error?.Invoke($"Audio upload error: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends a whole user turn with TurnComplete set, so the model answers it. Blank text or a
        /// disconnected state returns without sending, and failures go to Error instead of being
        /// thrown.
        /// </summary>
        public async Task SendPromptTextAsync(string text)
        {
            if (!IsConnected || _session == null || string.IsNullOrWhiteSpace(text)) return;

            try
            {
                var param = new LiveSendClientContentParameters
                {
                    Turns = new List<Content>
                    {
                        new Content
                        {
                            Role = "user",
                            Parts = new List<Part> { new Part { Text = text } }
                        }
                    },
                    TurnComplete = true
                };

                await (Task)_session.SendClientContentAsync(param, _cts!.Token);
            }
            catch (Exception ex)
            {
                Error?.Invoke($"Failed to send text: {ex.Message}");
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && IsConnected)
                {
                    // Cancelling the token makes this await throw OperationCanceledException,
                    // which ends the loop quietly.
                    var msg = (LiveServerMessage)await _session.ReceiveAsync(token);
                    if (msg?.ServerContent == null) continue;

                    if (msg.ServerContent.TurnComplete == true) IsNyxSpeaking = false;
                    if (msg.ServerContent.Interrupted    == true)
                    {
                        // Discards audio still queued, so the model falls silent as soon as the
                        // interruption arrives.
                        _waveProvider?.ClearBuffer();
                        Interrupted?.Invoke();
                        IsNyxSpeaking = false;
                    }

                    if (msg.ServerContent.ModelTurn?.Parts != null)
                    {
                        IsNyxSpeaking = true;
                        foreach (var part in msg.ServerContent.ModelTurn.Parts)
                        {
                            if (!string.IsNullOrEmpty(part.Text))
                                TextReceived?.Invoke(part.Text);

                            if (part.InlineData?.Data != null &&
                                part.InlineData.MimeType?.StartsWith("audio/pcm", StringComparison.OrdinalIgnoreCase) == true)
                            {
                                object raw = part.InlineData.Data;
                                // Audio may arrive as a byte array or as a base64 string. Any
                                // other type is skipped.
                                byte[]? pcmBytes = raw as byte[] ?? (raw is string s ? Convert.FromBase64String(s) : null);
                                if (pcmBytes != null)
                                    _waveProvider?.AddSamples(pcmBytes, 0, pcmBytes.Length);
                            }
                        }
                    }

                    // Transcriptions arrive in fragments, and each non-empty fragment is raised on
                    // its own, so joining them is left to subscribers.
                    if (msg.ServerContent.InputTranscription != null)
                    {
                        string text = msg.ServerContent.InputTranscription.Text ?? "";
                        if (!string.IsNullOrEmpty(text)) UserTranscriptionReceived?.Invoke(text);
                    }

                    if (msg.ServerContent.OutputTranscription != null)
                    {
                        string text = msg.ServerContent.OutputTranscription.Text ?? "";
                        if (!string.IsNullOrEmpty(text)) TranscriptionReceived?.Invoke(text);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are only reported while still connected, so failures caused by
                // DisconnectAsync closing the session stay silent. The disconnect is then started
                // without being awaited.
                if (IsConnected)
                {
                    Error?.Invoke($"Receive error: {ex.Message}");
                    _ = DisconnectAsync();
                }
            }
        }

        public async Task DisconnectAsync()
        {
            // Clearing the flag first stops the receive loop and the audio handler from using the
            // session while it closes. A second call returns here.
            if (!IsConnected) return;
            IsConnected = false;

            try
            {
                _cts?.Cancel();
                // Close failures are ignored. The finally block still runs cleanup and reports
                // "Disconnected".
                if (_session != null)
                    await (Task)_session.CloseAsync();
            }
            catch { }
            finally
            {
                await CleanupAsync();
                StatusChanged?.Invoke("Disconnected");
            }
        }

        /// <summary>
        /// The microphone stops first so no more chunks are sent, then playback stops, then the
        /// session is disposed. Each field is set to null, so repeat calls and a partly built state
        /// from a failed connect are both handled.
        /// </summary>
        private async Task CleanupAsync()
        {
            if (_waveIn != null)
            {
                try { _waveIn.StopRecording(); } catch { }
                _waveIn.Dispose();
                _waveIn = null;
            }
            if (_waveOut != null)
            {
                try { _waveOut.Stop(); } catch { }
                _waveOut.Dispose();
                _waveOut = null;
            }
            if (_sessionBase != null)
            {
                try { await _sessionBase.DisposeAsync(); } catch { }
                _sessionBase = null;
                _session = null;
            }
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Disposing an instance that is not connected does nothing, because DisconnectAsync
        /// returns early.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisconnectAsync();
        }
    }
}
