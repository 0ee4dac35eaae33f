/*
 * Checks PromptStorage and DevilFruitSettings against a PersistentSettings store that the tests
 * fill and read directly. The prompt tests cover seeding of the example, the order of the name
 * index, and reopening a new store on the same settings to prove the values were written through.
 * The settings tests store values before constructing, then compare the properties, the store
 * itself and the created folders. The image-size checks derive the expected proportion from each
 * offered ratio string, so they do not rely on a table of sizes.
 */
using System;
using System.IO;
using System.Linq;
using DevilFruit;
using Rhino;
using Xunit;

namespace DevilFruit.Tests;

public class PromptStorageTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with an empty store.
    /// </summary>
    private readonly PersistentSettings _settings = new PersistentSettings();

    // An empty store is seeded with one example prompt that has text.
    [Fact]
    public void NewStore_SeedsOneExamplePrompt()
    {
        var storage = new PromptStorage(_settings);

        string example = Assert.Single(storage.GetPromptNames());
        Assert.False(string.IsNullOrWhiteSpace(storage.GetPrompt(example)));
    }

    // Saving adds a name once (overwriting keeps it), the text reads back, also through a new store
    // on the same settings, and deleting removes both the name and the text.
    [Fact]
    public void SaveReadDelete_KeepTheNameIndex()
    {
        var storage = new PromptStorage(_settings);
        string example = storage.GetPromptNames().Single();

        // "Dusk" is saved twice. The name keeps its first position after the example, and only the
        // text changes.
        storage.SavePrompt("Dusk", "first");
        storage.SavePrompt("Snow", "white roofs");
        storage.SavePrompt("Dusk", "warm light");

        // A second store on the same settings sees the names and text, so SavePrompt writes
        // through to the settings.
        var reopened = new PromptStorage(_settings);
        Assert.Equal(new[] { example, "Dusk", "Snow" }, reopened.GetPromptNames());
        Assert.Equal("warm light", reopened.GetPrompt("Dusk"));

        // DeletePrompt returns true only when the name existed, so a repeated delete returns
        // false.
        Assert.True(reopened.DeletePrompt("Dusk"));
        Assert.False(reopened.DeletePrompt("Dusk"));
        Assert.Equal(new[] { example, "Snow" }, reopened.GetPromptNames());
        Assert.Null(reopened.GetPrompt("Dusk"));
        Assert.Equal("white roofs", reopened.GetPrompt("Snow"));
    }

    [Fact]
    public void DeletingEveryPrompt_BringsTheExampleBackOnNextConstruction()
    {
        var storage = new PromptStorage(_settings);
        string example = storage.GetPromptNames().Single();
        string exampleText = storage.GetPrompt(example);
        storage.SavePrompt("Mine", "text");

        foreach (var name in storage.GetPromptNames())
            storage.DeletePrompt(name);
        // Emptying the store does not reseed it. Seeding happens only when a store is constructed.
        Assert.Empty(storage.GetPromptNames());

        var next = new PromptStorage(_settings);
        Assert.Equal(new[] { example }, next.GetPromptNames());
        Assert.Equal(exampleText, next.GetPrompt(example));
    }

    [Fact]
    public void SavePrompt_RefusesABlankName()
    {
        var storage = new PromptStorage(_settings);

        Assert.Throws<ArgumentException>(() => storage.SavePrompt(" ", "text"));
        // After the refused save, the store still holds only the seeded example.
        Assert.Single(storage.GetPromptNames());
    }
}

/// <summary>
/// The image folders are stored beforehand under a temporary folder, since construction creates
/// them.
/// </summary>
public class DevilFruitSettingsTests : IDisposable
{
    /// <summary>
    /// A unique root keeps runs apart. Dispose deletes it with everything the constructor created
    /// under it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "df-settings-" + Guid.NewGuid().ToString("N"));
    private readonly PersistentSettings _stored = new PersistentSettings();

    public DevilFruitSettingsTests()
    {
        _stored.SetString("SaveFolder", Path.Combine(_root, "saved"));
        _stored.SetString("ScreenCaptureFolder", Path.Combine(_root, "captured"));
    }

    public void Dispose()
    {
        // The root is deleted recursively, since the folders created inside it are not empty.
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public void Construction_KeepsStoredValuesAndCreatesTheirFolders()
    {
        _stored.SetString("AspectRatio", "4:3");
        _stored.SetString("Resolution", "1K");
        _stored.SetString("ApiKey", "my-key");
        _stored.SetBool("SaveScreenCapture", true);
        _stored.SetString("VoiceName", "Puck");
        _stored.SetInteger("CopilotPort", 9123);

        var settings = new DevilFruitSettings(_stored);

        Assert.Equal(("4:3", "1K", "my-key", true, "Puck", 9123),
            (settings.AspectRatio, settings.Resolution, settings.ApiKey, settings.SaveScreenCapture, settings.VoiceName, settings.CopilotPort));
        // SaveFolder reads back the stored path unchanged.
        Assert.Equal(Path.Combine(_root, "saved"), settings.SaveFolder);
        Assert.True(Directory.Exists(settings.SaveFolder));
        Assert.True(Directory.Exists(Path.Combine(_root, "captured")));
    }

    [Fact]
    public void Construction_SeedsDefaultsForMissingValues()
    {
        var settings = new DevilFruitSettings(_stored);

        // Construction writes the defaults into the store, not just into the properties. The null
        // and -1 fallbacks would show a value that was never written.
        Assert.Equal(DevilFruitSettings.DefaultAspectRatio, _stored.GetString("AspectRatio", null));
        Assert.Equal(DevilFruitSettings.DefaultCopilotPort, _stored.GetInteger("CopilotPort", -1));
        // ApiKey defaults to the empty string, not null.
        Assert.Equal((DevilFruitSettings.DefaultResolution, DevilFruitSettings.DefaultVoiceName, ""),
            (settings.Resolution, settings.VoiceName, settings.ApiKey));
    }

    // An unknown stored value reads as the default; the setter refuses one and keeps what was
    // stored.
    [Fact]
    public void UnknownRatioOrResolution_ReadsAsDefaultAndIsRefused()
    {
        _stored.SetString("AspectRatio", "7:5");
        _stored.SetString("Resolution", "8K");
        var settings = new DevilFruitSettings(_stored);

        // Unknown stored values are read as the defaults without raising an error.
        Assert.Equal(DevilFruitSettings.DefaultAspectRatio, settings.AspectRatio);
        Assert.Equal(DevilFruitSettings.DefaultResolution, settings.Resolution);

        settings.AspectRatio = "3:2";
        settings.Resolution = "4K";
        // A rejected value throws and leaves the last valid one, 3:2 and 4K, in place.
        Assert.Throws<ArgumentException>(() => settings.AspectRatio = "7:5");
        Assert.Throws<ArgumentException>(() => settings.Resolution = "8K");
        Assert.Equal(("3:2", "4K"), (settings.AspectRatio, settings.Resolution));
    }

    // Every offered pair has a size in the pair's proportion, 2K doubling 1K and 4K doubling 2K.
    [Fact]
    public void GetImageSize_FollowsRatioAndResolution()
    {
        foreach (string ratio in DevilFruitSettings.AspectRatioChoices)
        {
            // Each ratio string is split into its two sides, so 3:2 expects a width-to-height
            // ratio of 1.5 ± 0.03. The tolerance allows for rounding to whole pixels.
            var sides = ratio.Split(':').Select(double.Parse).ToArray();
            var oneK = DevilFruitSettings.GetImageSize(ratio, "1K");
            var twoK = DevilFruitSettings.GetImageSize(ratio, "2K");
            var fourK = DevilFruitSettings.GetImageSize(ratio, "4K");

            Assert.Equal(sides[0] / sides[1], (double)oneK.Width / oneK.Height, 0.03);
            // A 1K image holds about one megapixel, for example 1024 × 1024 = 1,048,576.
            Assert.InRange(oneK.Width * oneK.Height, 900_000, 1_200_000);
            Assert.Equal((oneK.Width * 2, oneK.Height * 2), (twoK.Width, twoK.Height));
            Assert.Equal((twoK.Width * 2, twoK.Height * 2), (fourK.Width, fourK.Height));
        }
    }

    [Fact]
    public void GetImageSize_FallsBackTo1024Square()
    {
        // With no ratio the size stays 1024 square even though "2K" is asked for, so the
        // resolution does not double it.
        var size = DevilFruitSettings.GetImageSize(null, "2K");

        Assert.Equal((1024, 1024), (size.Width, size.Height));
    }
}
