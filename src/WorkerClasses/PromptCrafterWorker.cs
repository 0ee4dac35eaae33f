/*
 * Runs a two-way voice conversation with a Google GenAI live model. Microphone audio is captured
 * with NAudio at 16 kHz mono and pushed to the live session. A background receive loop plays the
 * model's 24 kHz PCM audio and raises events for text, transcriptions, interruptions and speaking
 * state. ConnectAsync opens the session, starts playback and recording, and launches the loop
 * before anything else works. The capture handler, the loop and SendPromptTextAsync share the
 * session, the cancellation source and IsConnected. DisconnectAsync or DisposeAsync tears
 * everything down through CleanupAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Google.GenAI;
using Google.GenAI.Types;
using NAudio.Wave;

namespace DevilFruit.WorkerClasses
{
    public class PromptCrafterWorker : IAsyncDisposable
    {
        /// <summary>
        /// Model id passed unchanged to Live.ConnectAsync on every connection.
        /// </summary>
        private const string LiveModel = "models/gemini-2.5-flash-native-audio-preview-12-2025";
        
        private readonly string _apiKey;
        private readonly Client _client;
        
        /// <summary>
        /// The same session object is kept twice: as IAsyncDisposable for cleanup, and as dynamic
        /// so its send, receive and close methods are bound at runtime.
        /// </summary>
        private IAsyncDisposable? _sessionBase;
        private dynamic? _session;
        private WaveInEvent? _waveIn;
        private WaveOutEvent? _waveOut;
        private BufferedWaveProvider? _waveProvider;
        /// <summary>
        /// Created fresh on each connect; its token goes to every send and to the receive loop, and
        /// it is cancelled on disconnect.
        /// </summary>
        private CancellationTokenSource? _cts;

        public event Action<string>? TextReceived;
        public event Action<string>? TranscriptionReceived;
        public event Action<string>? UserTranscriptionReceived;
        public event Action<string>? StatusChanged;
        public event Action<string>? Error;
        public event Action? Interrupted;

        public bool IsConnected { get; private set; }
        /// <summary>
        /// Checked on each captured buffer; while true, microphone audio is dropped instead of
        /// sent, but playback and receiving continue.
        /// </summary>
        public bool IsMuted { get; set; }

        private bool _isNyxSpeaking;
        public bool IsNyxSpeaking
        {
            get => _isNyxSpeaking;
            private set
            {
                // The event fires only on a real change, so the repeated true set for every model
                // chunk raises it once per turn.
                if (_isNyxSpeaking != value)
                {
                    _isNyxSpeaking = value;
                    IsNyxSpeakingChanged?.Invoke(_isNyxSpeaking);
                }
            }
        }
        public event Action<bool>? IsNyxSpeakingChanged;

        private readonly string _voiceName;

        /// <summary>
        /// Throws ArgumentException for a null, empty or whitespace key; voiceName is only stored
        /// here and applied to the speech config at connect time.
        /// </summary>
        public PromptCrafterWorker(string apiKey, string voiceName = "Zephyr")
        {
            if (string.IsNullOrWhiteSpace(apiKey)) 
                throw new ArgumentException("API key is required.");

            _apiKey = apiKey;
            _voiceName = voiceName;

            _client = new Client(apiKey: _apiKey, httpOptions: new HttpOptions { ApiVersion = "v1beta" });
        }

        public async Task ConnectAsync()
        {
            // A call made while already connected returns without doing anything.
            if (IsConnected) return;

            try
            {
                _cts = new CancellationTokenSource();
                
                // Requests audio-only responses, transcription of both the user's and the model's
                // speech, the system instruction, the chosen prebuilt voice and context
                // compression.
                var config = new LiveConnectConfig
                {
                    ResponseModalities = new List<Modality> { Modality.Audio },
                    OutputAudioTranscription = new AudioTranscriptionConfig(),
                    InputAudioTranscription = new AudioTranscriptionConfig(),
                    SystemInstruction = new Content
                    {
                        Parts = new List<Part>
                        {
                            new Part { Text = "You are an expert Prompt Crafter assistant brainstorming with a user via voice. You must help them refine a prompt. When you reach a finalized prompt, or at any time you wish to update the draft of the final prompt string, you MUST output the raw prompt text between exactly <PROMPT> and </PROMPT> XML tags. Do not put audio or conversational text in these tags. Just the clean output." }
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
                        SlidingWindow = new SlidingWindow
                        {
                            TargetTokens = 12800
                        }
                    }
                };

                // Awaited without the cancellation token, so a hanging connect cannot be cancelled
                // through _cts.
                var session = await _client.Live.ConnectAsync(LiveModel, config).ConfigureAwait(false);
                _sessionBase = session;
                _session = session;

                // Matches the model's 24 kHz 16-bit mono output; 20 seconds at 48,000 bytes per
                // second is 960,000 bytes, and audio past that is dropped rather than throwing.
                _waveProvider = new BufferedWaveProvider(new WaveFormat(24000, 16, 1)) 
                { 
                    BufferDuration = TimeSpan.FromSeconds(20),
                    DiscardOnBufferOverflow = true
                };
                _waveOut = new WaveOutEvent();
                _waveOut.Init(_waveProvider);
                _waveOut.Play();

                // 16 kHz 16-bit mono in 100 ms buffers gives about 3,200 bytes per DataAvailable
                // call, matching the rate declared in the upload MIME type.
                _waveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(16000, 16, 1),
                    BufferMilliseconds = 100
                };
                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.StartRecording();

                // Set only after both devices start; buffers captured before this line are ignored
                // by the handler's IsConnected check.
                IsConnected = true;
                StatusChanged?.Invoke("Connected");

                // The loop is started without awaiting; it handles its own errors and ends on
                // cancellation or when IsConnected goes false.
                _ = ReceiveLoopAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                // CleanupAsync releases whichever of the session and audio devices were created
                // before the failure.
                IsConnected = false;
                Error?.Invoke("Connection failed: " + ex.Message);
                await CleanupAsync();
            }
        }

        /// <summary>
        /// An async void event handler, so every exception must be caught here; nothing can
        /// propagate back to the recording thread.
        /// </summary>
        private async void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            if (!IsConnected || _session == null || IsMuted) return;
            try
            {
                // Only BytesRecorded bytes are valid, and the device reuses its buffer, so a
                // right-sized copy is taken before the await.
                var chunk = new byte[e.BytesRecorded];
                Array.Copy(e.Buffer, chunk, e.BytesRecorded);

                var realtimeInput = new LiveSendRealtimeInputParameters
                {
                    Media = new Blob
                    {
                        MimeType = "audio/pcm;rate=16000",
                        Data = chunk
                    }
                };

                await _session.SendRealtimeInputAsync(realtimeInput, _cts.Token);
            }
            catch (Exception ex)
            {
                // Failures whose message contains "CloseReceived" are not reported, so chunks sent
                // while the socket is closing stay silent.
                if (!ex.Message.Contains("CloseReceived"))
                    Error?.Invoke("Audio upload error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a text prompt to the active model context turn directly without stopping audio streaming.
        /// </summary>
        public async Task SendPromptTextAsync(string text)
        {
            // Returns silently when not connected or when the text is blank.
            if (!IsConnected || _session == null || string.IsNullOrWhiteSpace(text)) return;
            try
            {
                var parameters = new LiveSendClientContentParameters
                {
                    Turns = new List<Content>
                    {
                        new Content
                        {
                            // TurnComplete marks the user turn as finished, so the model can start
                            // replying to this text.
                            Role = "user",
                            Parts = new List<Part> { new Part { Text = text } }
                        }
                    },
                    TurnComplete = true
                };

                await _session.SendClientContentAsync(parameters, _cts.Token);
            }
            catch (Exception ex)
            {
                Error?.Invoke("Failed to send text: " + ex.Message);
            }
        }

        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && IsConnected)
                {
                    // The dynamic call returns dynamic, so the cast is needed to await a typed
                    // LiveServerMessage; cancellation here ends the loop quietly.
                    LiveServerMessage? response = await (Task<LiveServerMessage>)_session.ReceiveAsync(token);
                    
                    if (response?.ServerContent is not null)
                    {
                        if (response.ServerContent.TurnComplete == true)
                        {
                            IsNyxSpeaking = false;
                        }

                        // Clearing the playback buffer cuts off model speech already queued, so an
                        // interrupted reply stops at once instead of playing out.
                        if (response.ServerContent.Interrupted == true)
                        {
                            _waveProvider?.ClearBuffer();
                            Interrupted?.Invoke();
                            IsNyxSpeaking = false;
                        }

                        if (response.ServerContent.ModelTurn?.Parts is not null)
                        {
                            // Any model parts mark speaking as true; a later TurnComplete or
                            // Interrupted message sets it back to false.
                            IsNyxSpeaking = true;
                            foreach (var part in response.ServerContent.ModelTurn.Parts)
                            {
                                if (!string.IsNullOrEmpty(part.Text))
                                    TextReceived?.Invoke(part.Text);
                                
                                if (part.InlineData?.Data is not null &&
                                    part.InlineData.MimeType?.StartsWith("audio/pcm", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    object data = part.InlineData.Data;
                                    // Audio data may arrive as raw bytes or as a base64 string;
                                    // any other type yields null and the part is skipped.
                                    byte[]? bytes = data as byte[] ?? (data as string is { } s ? Convert.FromBase64String(s) : null);
                                    if (bytes is not null)
                                    {
                                        _waveProvider?.AddSamples(bytes, 0, bytes.Length);
                                    }
                                }
                            }
                        }

                        if (response.ServerContent.InputTranscription is not null)
                        {
                            string? inputText = response.ServerContent.InputTranscription.Text;
                            if (!string.IsNullOrEmpty(inputText))
                                UserTranscriptionReceived?.Invoke(inputText);
                        }

                        if (response.ServerContent.OutputTranscription is not null)
                        {
                            string? transcription = response.ServerContent.OutputTranscription.Text;
                            if (!string.IsNullOrEmpty(transcription))
                                TranscriptionReceived?.Invoke(transcription);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors are reported only while still connected, so failures caused by a
                // deliberate disconnect stay silent; the disconnect runs without being awaited.
                if (IsConnected)
                {
                    Error?.Invoke("Receive error: " + ex.Message);
                    _ = DisconnectAsync();
                }
            }
        }

        public async Task DisconnectAsync()
        {
            // IsConnected is cleared first, so repeat calls return early and the capture handler
            // and receive loop stop using the session.
            if (!IsConnected) return;
            IsConnected = false;

            try
            {
                _cts?.Cancel();
                // Close errors are swallowed; the finally block still releases devices and the
                // session and reports Disconnected.
                if (_session != null)
                    await _session.CloseAsync();
            }
            catch { }
            finally
            {
                await CleanupAsync();
                StatusChanged?.Invoke("Disconnected");
            }
        }

        /// <summary>
        /// Stops capture first so no more uploads start, then playback, then disposes the session;
        /// each field is nulled so a second call skips it.
        /// </summary>
        private async Task CleanupAsync()
        {
            if (_waveIn is not null)
            {
                try { _waveIn.StopRecording(); } catch { }
                _waveIn.Dispose();
                _waveIn = null;
            }
            if (_waveOut is not null)
            {
                try { _waveOut.Stop(); } catch { }
                _waveOut.Dispose();
                _waveOut = null;
            }
            if (_sessionBase is not null)
            {
                try { await _sessionBase.DisposeAsync(); } catch { }
                _sessionBase = null;
                _session = null;
            }
            _cts?.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Delegates to DisconnectAsync, which returns at once when not connected.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisconnectAsync();
        }
    }
}
