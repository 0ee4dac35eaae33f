using System;
using System.Buffers.Binary;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DevilFruit;
using DevilFruit.WorkerClasses;
using GeminiStandIn;
using Xunit;

namespace DevilFruit.Tests;

/// <summary>
/// The workers run against the Gemini stand-in, reached through GOOGLE_GEMINI_BASE_URL, which
/// Google.GenAI reads when a client is built.
/// </summary>
public class GeminiWorkerTests : IDisposable
{
    private const string ApiKey = "test-key";
    private readonly GeminiServer _server = new GeminiServer();
    private readonly string _previousBaseUrl = Environment.GetEnvironmentVariable("GOOGLE_GEMINI_BASE_URL");

    public GeminiWorkerTests()
    {
        _server.Start();
        Environment.SetEnvironmentVariable("GOOGLE_GEMINI_BASE_URL", _server.BaseUrl);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GOOGLE_GEMINI_BASE_URL", _previousBaseUrl);
        _server.Dispose();
    }

    // Width and height from the IHDR chunk, which follows the 8-byte signature and the chunk's
    // length and type.
    private static (int Width, int Height) PngSize(byte[] png)
    {
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
        Assert.Equal("IHDR", Encoding.ASCII.GetString(png, 12, 4));
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    // The image workers ask for the ratio and size they are given; the image that comes back has
    // the pixel size the settings table names for that pair.
    [Theory]
    [InlineData("9:16", "2K")]
    public async Task TextToImageWorker_ReturnsPngOfRequestedRatioAndSize(string aspectRatio, string resolution)
    {
        byte[] png = await new TextToImageWorker(ApiKey).GenerateAsync("A cabin in a pine forest", aspectRatio, resolution);

        var expected = DevilFruitSettings.GetImageSize(aspectRatio, resolution);
        Assert.Equal((expected.Width, expected.Height), PngSize(png));
    }

    [Theory]
    [InlineData("4:3", "1K")]
    public async Task ImageTextToImageWorker_SendsReferenceAndReturnsPngOfRequestedRatioAndSize(string aspectRatio, string resolution)
    {
        byte[] reference = await new TextToImageWorker(ApiKey).GenerateAsync("reference", "1:1", "1K");

        byte[] png = await new ImageTextToImageWorker(ApiKey).GenerateAsync("Same view at dusk", reference, aspectRatio, resolution);

        var expected = DevilFruitSettings.GetImageSize(aspectRatio, resolution);
        Assert.Equal((expected.Width, expected.Height), PngSize(png));
        var sent = _server.LastRequest["contents"][0]["parts"][1]["inlineData"];
        Assert.Equal(Convert.ToBase64String(reference), (string)sent["data"]);
    }

    // The worker asks for the voice it was built with and wraps the 16-bit mono PCM in a 44-byte
    // RIFF/WAVE header carrying the rate that the part's MIME type names.
    [Theory]
    [InlineData(16000, "Puck")]
    public async Task TextToSpeechWorker_ReturnsWavOfThePcmSent(int sampleRate, string voice)
    {
        _server.AudioSampleRate = sampleRate;
        const string text = "Dear team, the model is ready.";

        byte[] wav = await new TextToSpeechWorker(ApiKey, voice).GenerateAudioAsync(text);

        var speech = _server.LastRequest["generationConfig"]["speechConfig"];
        Assert.Equal(voice, (string)speech["voiceConfig"]["prebuiltVoiceConfig"]["voiceName"]);
        int pcmBytes = text.Length * GeminiServer.SamplesPerCharacter * 2;
        Assert.Equal(44 + pcmBytes, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal(16, BitConverter.ToInt32(wav, 16));
        Assert.Equal(1, BitConverter.ToInt16(wav, 20));              // PCM
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));              // channels
        Assert.Equal(sampleRate, BitConverter.ToInt32(wav, 24));
        Assert.Equal(sampleRate * 2, BitConverter.ToInt32(wav, 28)); // bytes per second
        Assert.Equal(2, BitConverter.ToInt16(wav, 32));              // block align
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));             // bits per sample
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(pcmBytes, BitConverter.ToInt32(wav, 40));
    }

    // The stand-in restates what it received, one "name: value" line each, so the reply shows what
    // the worker sent.
    [Theory]
    [InlineData(null, "gemini-2.5-pro", 0.4)]
    [InlineData("gemini-2.5-flash", "gemini-2.5-flash", 0.0)]
    public async Task ImageTextToTextWorker_SendsPromptInstructionModelAndTemperature(string model, string expectedModel, double temperature)
    {
        byte[] image = { 1, 2, 3, 4, 5 };

        string reply = await new ImageTextToTextWorker(ApiKey).GenerateAsync("What is shown?", "Answer briefly.", image, model, temperature);

        var lines = reply.Split('\n').Select(l => l.Split(": ", 2)).ToDictionary(p => p[0], p => p[1]);
        Assert.Equal(expectedModel, lines["model"]);
        Assert.Equal(temperature, double.Parse(lines["temperature"], System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal("Answer briefly.", lines["system instruction"]);
        Assert.Equal("What is shown?", lines["prompt"]);
        Assert.Equal($"image/png {image.Length} bytes", lines["inline data"]);
    }

    // A blank prompt or instruction, or an empty image, is refused before any request.
    [Theory]
    [InlineData(" ", "Answer briefly.", 3, "userPrompt")]
    [InlineData("What is shown?", "", 3, "systemInstruction")]
    [InlineData("What is shown?", "Answer briefly.", 0, "referenceImageBytes")]
    public async Task ImageTextToTextWorker_RefusesMissingInput(string prompt, string instruction, int imageLength, string parameter)
    {
        byte[] image = new byte[imageLength];

        var error = await Assert.ThrowsAsync<ArgumentException>(
            () => new ImageTextToTextWorker(ApiKey).GenerateAsync(prompt, instruction, image, null, 0.5));

        Assert.Equal(parameter, error.ParamName);
        Assert.Null(_server.LastRequest);
    }
}
