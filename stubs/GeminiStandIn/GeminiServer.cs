// Stand-in for Google's Gemini API, for tests only. It is not Google's code and does no AI work:
// it answers Google.GenAI's POST /v1beta/models/{model}:generateContent on a loopback port with
// content computed from each request, in the API's JSON shape. Point the SDK at it with the
// environment variable GOOGLE_GEMINI_BASE_URL = BaseUrl (no trailing slash).
//   - IMAGE among generationConfig.responseModalities: a text part and a PNG whose size follows
//     imageConfig.aspectRatio and imageSize. The 1K sizes are those the service gives (the table of
//     DevilFruitSettings.GetImageSize); 2K doubles them and 4K doubles again; an unlisted "a:b"
//     ratio gets about a megapixel in that proportion, an unknown size counts as 1K. The top half is
//     coloured from a hash of the prompt text, the bottom half from a hash of the reference image
//     (from the prompt too when none is sent).
//   - AUDIO: 16-bit mono PCM, a 440 Hz tone of SamplesPerCharacter samples per character of the
//     prompt, mimeType "audio/L16;codec=pcm;rate=" + AudioSampleRate.
//   - otherwise: one text part restating model, temperature, system instruction, prompt and the
//     inline data's MIME type and size.
//   - no key (x-goog-api-key header and ?key= both missing or empty): 401, status UNAUTHENTICATED.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GeminiStandIn
{
    public sealed class GeminiServer : IDisposable
    {
        public const int SamplesPerCharacter = 2400;

        private static readonly Dictionary<string, (int Width, int Height)> OneKSizes = new()
        {
            ["1:1"] = (1024, 1024), ["2:3"] = (848, 1264), ["3:2"] = (1264, 848),
            ["3:4"] = (896, 1200), ["4:3"] = (1200, 896), ["4:5"] = (928, 1152),
            ["5:4"] = (1152, 928), ["9:16"] = (768, 1376), ["16:9"] = (1376, 768),
            ["21:9"] = (1584, 672),
        };

        private HttpListener _listener;

        public string BaseUrl { get; private set; }

        /// <summary>Sample rate of the audio it sends, named in the part's MIME type.</summary>
        public int AudioSampleRate { get; set; } = 24000;

        /// <summary>JSON body of the last generateContent request, for tests to read.</summary>
        public JsonObject LastRequest { get; private set; }

        public void Start()
        {
            for (int attempt = 0; ; attempt++)
            {
                // A port the system just handed out is free; another process could still take it
                // before HttpListener binds, hence the retries.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                    listener.Close();
                    continue;
                }
                _listener = listener;
                BaseUrl = $"http://127.0.0.1:{port}";
                _ = Task.Run(AcceptLoopAsync);
                return;
            }
        }

        public void Dispose()
        {
            try { _listener?.Close(); } catch (ObjectDisposedException) { }
            _listener = null;
        }

        private async Task AcceptLoopAsync()
        {
            var listener = _listener;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            int status;
            JsonObject reply;
            try
            {
                (status, reply) = Handle(context.Request);
            }
            catch (Exception ex)
            {
                (status, reply) = (400, Error(400, "INVALID_ARGUMENT", ex.Message));
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.ToJsonString());
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=UTF-8";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private (int, JsonObject) Handle(HttpListenerRequest request)
        {
            string key = request.Headers["x-goog-api-key"];
            if (string.IsNullOrEmpty(key))
                key = request.QueryString["key"];
            if (string.IsNullOrEmpty(key))
                return (401, Error(401, "UNAUTHENTICATED", "Request is missing a valid API key."));

            const string prefix = "/v1beta/models/", suffix = ":generateContent";
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod != "POST" || !path.StartsWith(prefix) || !path.EndsWith(suffix))
                return (404, Error(404, "NOT_FOUND", $"{request.HttpMethod} {path} is not served here."));
            string model = Uri.UnescapeDataString(path.Substring(prefix.Length, path.Length - prefix.Length - suffix.Length));

            string json;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                json = reader.ReadToEnd();
            var body = JsonNode.Parse(json).AsObject();
            LastRequest = body;

            var parts = (body["contents"] as JsonArray ?? new JsonArray())
                .SelectMany(c => c?["parts"] as JsonArray ?? new JsonArray()).ToList();
            string prompt = string.Concat(parts.Select(p => (string)p?["text"] ?? ""));
            var blobs = parts.Select(p => p?["inlineData"]).Where(b => b != null)
                .Select(b => ((string)b["mimeType"], Convert.FromBase64String((string)b["data"] ?? ""))).ToList();
            var config = body["generationConfig"] as JsonObject;
            var modalities = (config?["responseModalities"] as JsonArray ?? new JsonArray())
                .Select(m => ((string)m ?? "").ToUpperInvariant()).ToList();

            var outParts = new JsonArray();
            if (modalities.Contains("IMAGE"))
            {
                var (width, height) = ImageSize((string)config["imageConfig"]?["aspectRatio"], (string)config["imageConfig"]?["imageSize"]);
                byte[] reference = blobs.Select(b => b.Item2).FirstOrDefault();
                byte[] png = Png(width, height, Colour(Encoding.UTF8.GetBytes(prompt)), Colour(reference ?? Encoding.UTF8.GetBytes(prompt)));
                outParts.Add(new JsonObject { ["text"] = $"Here is a {width}x{height} image for: {prompt}" });
                outParts.Add(InlineData("image/png", png));
            }
            else if (modalities.Contains("AUDIO"))
            {
                outParts.Add(InlineData($"audio/L16;codec=pcm;rate={AudioSampleRate}", Tone(prompt.Length * SamplesPerCharacter, AudioSampleRate)));
            }
            else
            {
                string system = string.Concat((body["systemInstruction"]?["parts"] as JsonArray ?? new JsonArray()).Select(p => (string)p?["text"] ?? ""));
                string temperature = config?["temperature"]?.ToJsonString() ?? "unset";
                string data = blobs.Count == 0 ? "none" : string.Join(", ", blobs.Select(b => $"{b.Item1} {b.Item2.Length} bytes"));
                outParts.Add(new JsonObject
                {
                    ["text"] = $"model: {model}\ntemperature: {temperature}\nsystem instruction: {system}\nprompt: {prompt}\ninline data: {data}"
                });
            }

            return (200, new JsonObject
            {
                ["candidates"] = new JsonArray(new JsonObject
                {
                    ["content"] = new JsonObject { ["role"] = "model", ["parts"] = outParts },
                    ["finishReason"] = "STOP",
                    ["index"] = 0
                }),
                ["usageMetadata"] = new JsonObject
                {
                    ["promptTokenCount"] = prompt.Length,
                    ["candidatesTokenCount"] = outParts.Count,
                    ["totalTokenCount"] = prompt.Length + outParts.Count
                },
                ["modelVersion"] = model
            });
        }

        private static JsonObject Error(int code, string status, string message) => new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status }
        };

        private static JsonObject InlineData(string mimeType, byte[] data) => new JsonObject
        {
            ["inlineData"] = new JsonObject { ["mimeType"] = mimeType, ["data"] = Convert.ToBase64String(data) }
        };

        private static (int, int) ImageSize(string aspectRatio, string imageSize)
        {
            int scale = imageSize switch { "2K" => 2, "4K" => 4, _ => 1 };
            if (!OneKSizes.TryGetValue(aspectRatio ?? "1:1", out var size))
            {
                var sides = aspectRatio.Split(':').Select(double.Parse).ToArray();
                double ratio = sides[0] / sides[1];
                size = ((int)Math.Round(1024 * Math.Sqrt(ratio)), (int)Math.Round(1024 / Math.Sqrt(ratio)));
            }
            return (size.Width * scale, size.Height * scale);
        }

        private static byte[] Colour(byte[] source) => SHA256.HashData(source).Take(3).ToArray();

        private static byte[] Tone(int samples, int rate)
        {
            var pcm = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                short value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate));
                pcm[2 * i] = (byte)value;
                pcm[2 * i + 1] = (byte)(value >> 8);
            }
            return pcm;
        }

        /// <summary>8-bit RGB PNG, top half in one colour and bottom half in the other.</summary>
        private static byte[] Png(int width, int height, byte[] top, byte[] bottom)
        {
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // colour type RGB
            Chunk(png, "IHDR", header);

            using var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
            {
                var row = new byte[1 + 3 * width];  // filter byte 0 (none), then pixels
                foreach (var (colour, rows) in new[] { (top, height / 2), (bottom, height - height / 2) })
                {
                    for (int x = 0; x < width; x++)
                        Array.Copy(colour, 0, row, 1 + 3 * x, 3);
                    for (int y = 0; y < rows; y++)
                        zlib.Write(row);
                }
            }
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var word = new byte[4];
            WriteBigEndian(word, 0, (uint)data.Length);
            png.Write(word);
            png.Write(typeAndData);
            WriteBigEndian(word, 0, Crc32(typeAndData));
            png.Write(word);
        }

        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
