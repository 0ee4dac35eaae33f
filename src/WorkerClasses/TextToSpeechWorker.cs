using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;

namespace DevilFruit.WorkerClasses
{
    /// <summary>
    /// Worker class for reading text aloud with a Gemini text-to-speech model.
    /// Uses the API key directly without relying on environment variables
    /// </summary>
    public class TextToSpeechWorker
    {
        private const string TtsModel = "gemini-2.5-flash-preview-tts";
        private const int DefaultSampleRate = 24000;
        private readonly string _apiKey;
        private readonly string _voiceName;

        public TextToSpeechWorker(string apiKey, string voiceName = "Zephyr")
        {
            _apiKey = apiKey;
            _voiceName = voiceName;
        }

        /// <summary>
        /// Returns the first audio part of the reply as a playable WAV file, or null when the reply
        /// carries no audio.
        /// </summary>
        public async Task<byte[]?> GenerateAudioAsync(string text)
        {
            // A new client is created on every call, as in the image workers.
            var client = new Client(apiKey: _apiKey);

            var contents = new List<Content> {
                new Content {
                    Parts = new List<Part> {
                        new Part { Text = text }
                    }
                }
            };

            var config = new GenerateContentConfig {
                ResponseModalities = new List<string> { "AUDIO" },
                SpeechConfig = new SpeechConfig {
                    VoiceConfig = new VoiceConfig {
                        PrebuiltVoiceConfig = new PrebuiltVoiceConfig { VoiceName = _voiceName }
                    }
                }
            };

            var response = await client.Models.GenerateContentAsync(TtsModel, contents, config);

            if (response?.Candidates == null)
                return null;

            foreach (var candidate in response.Candidates)
            {
                if (candidate.Content?.Parts == null)
                    continue;

                foreach (var part in candidate.Content.Parts)
                {
                    // The model sends raw 16-bit mono PCM, e.g. "audio/L16;codec=pcm;rate=24000",
                    // which a media player cannot open without a WAV header.
                    if (part.InlineData?.Data != null &&
                        part.InlineData.MimeType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        return WrapPcmAsWav(part.InlineData.Data, ParseSampleRate(part.InlineData.MimeType));
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the "rate=" parameter of the MIME type; 24000 when it is absent or unreadable.
        /// </summary>
        private static int ParseSampleRate(string mimeType)
        {
            foreach (var parameter in mimeType.Split(';'))
            {
                var pair = parameter.Trim().Split('=');
                if (pair.Length == 2 && pair[0].Trim().Equals("rate", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(pair[1].Trim(), out int rate) && rate > 0)
                    return rate;
            }
            return DefaultSampleRate;
        }

        /// <summary>
        /// Puts the 44-byte RIFF/WAVE header (PCM, 1 channel, 16 bits) in front of the samples.
        /// </summary>
        private static byte[] WrapPcmAsWav(byte[] pcm, int sampleRate)
        {
            const short channels = 1;
            const short bitsPerSample = 16;
            short blockAlign = (short)(channels * bitsPerSample / 8);

            using var stream = new MemoryStream(44 + pcm.Length);
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + pcm.Length);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(sampleRate);
                writer.Write(sampleRate * blockAlign);
                writer.Write(blockAlign);
                writer.Write(bitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(pcm.Length);
                writer.Write(pcm);
            }
            return stream.ToArray();
        }
    }
}
