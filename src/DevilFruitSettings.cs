/*
 * Typed wrapper over Rhino's persistent plugin settings that stores image options, the API key,
 * folders, prompt selection, voice, port and editor window layout under fixed string keys. The
 * constructor gives every missing key except the window-layout ones a default and creates both
 * image folders, so later getters read stored values. Aspect ratio and resolution are limited to
 * fixed choice lists and are mapped to pixel sizes through a lookup table. Getters fall back to
 * defaults or NaN when a key is absent, and the free-form string setters turn null into their
 * default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace DevilFruit;

public class DevilFruitSettings
{
    /// <summary>
    /// Valid stored values for AspectRatio; its getter and setter check membership with
    /// Array.IndexOf, and each entry has a row in ImageSizeMap for every resolution.
    /// </summary>
    public static readonly string[] AspectRatioChoices = { "1:1", "2:3", "3:2", "3:4", "4:3", "4:5", "5:4", "9:16", "16:9", "21:9" };
    public static readonly string[] ResolutionChoices = { "1K", "2K", "4K" };
    /// <summary>
    /// These defaults sit under the user's ApplicationData folder; the constructor stores and
    /// creates the first two, while DefaultAssetsFolder is neither stored nor created here.
    /// </summary>
    public static readonly string DefaultScreenCaptureFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DevilFruit", "ViewportCapturedImages");
    public static readonly string DefaultSaveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DevilFruit", "GeneratedImages");
    public static readonly string DefaultAssetsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DevilFruit", "Assets");
    private readonly Rhino.PersistentSettings _settings;

    /// <summary>
    /// Looks up the pixel size for a ratio and resolution pair; for example, ("16:9", "2K") gives
    /// 2752 x 1536. Any pair not in the table, such as an unlisted ratio or a null, yields 1024 x
    /// 1024 rather than throwing.
    /// </summary>
    public static System.Drawing.Size GetImageSize(string aspectRatio, string resolution)
    {
        return ImageSizeMap.TryGetValue((aspectRatio, resolution), out var size) ? size : new Size(1024, 1024);
    }

    public const string DefaultAspectRatio = "16:9";
    public const string DefaultResolution = "2K";
    public const string DefaultVoiceName = "Zephyr";
    public const int DefaultCopilotPort = 8080;

    private const string AspectRatioKey = "AspectRatio";
    private const string ResolutionKey = "Resolution";
    private const string ApiKeyKey = "ApiKey";
    private const string SaveFolderKey = "SaveFolder";
    private const string ScreenCaptureFolderKey = "ScreenCaptureFolder";
    private const string SaveScreenCaptureKey = "SaveScreenCapture";
    private const string SelectedPromptNameKey = "SelectedPromptName";
    private const string UseViewportAsReferenceKey = "UseViewportAsReference";
    private const string EditorWindowLeftKey = "EditorWindowLeft";
    private const string EditorWindowTopKey = "EditorWindowTop";
    private const string EditorWindowWidthKey = "EditorWindowWidth";
    private const string EditorWindowHeightKey = "EditorWindowHeight";
    private const string EditorGalleryWidthKey = "EditorGalleryWidth";
    private const string VoiceNameKey = "VoiceName";
    private const string CopilotPortKey = "CopilotPort";

    /// <summary>
    /// Width comes first. Each 2K entry is exactly twice its 1K entry and each 4K entry twice its
    /// 2K entry; for example, 4:3 goes from 1200 x 896 to 2400 x 1792 to 4800 x 3584. Inverse
    /// ratios swap width and height.
    /// </summary>
    private static readonly Dictionary<(string aspectRatio, string resolution), Size> ImageSizeMap = new()
    {
        [("1:1", "1K")] = new Size(1024, 1024),
        [("2:3", "1K")] = new Size(848, 1264),
        [("3:2", "1K")] = new Size(1264, 848),
        [("3:4", "1K")] = new Size(896, 1200),
        [("4:3", "1K")] = new Size(1200, 896),
        [("4:5", "1K")] = new Size(928, 1152),
        [("5:4", "1K")] = new Size(1152, 928),
        [("9:16", "1K")] = new Size(768, 1376),
        [("16:9", "1K")] = new Size(1376, 768),
        [("21:9", "1K")] = new Size(1584, 672),
        [("1:1", "2K")] = new Size(2048, 2048),
        [("2:3", "2K")] = new Size(1696, 2528),
        [("3:2", "2K")] = new Size(2528, 1696),
        [("3:4", "2K")] = new Size(1792, 2400),
        [("4:3", "2K")] = new Size(2400, 1792),
        [("4:5", "2K")] = new Size(1856, 2304),
        [("5:4", "2K")] = new Size(2304, 1856),
        [("9:16", "2K")] = new Size(1536, 2752),
        [("16:9", "2K")] = new Size(2752, 1536),
        [("21:9", "2K")] = new Size(3168, 1344),
        [("1:1", "4K")] = new Size(4096, 4096),
        [("2:3", "4K")] = new Size(3392, 5056),
        [("3:2", "4K")] = new Size(5056, 3392),
        [("3:4", "4K")] = new Size(3584, 4800),
        [("4:3", "4K")] = new Size(4800, 3584),
        [("4:5", "4K")] = new Size(3712, 4608),
        [("5:4", "4K")] = new Size(4608, 3712),
        [("9:16", "4K")] = new Size(3072, 5504),
        [("16:9", "4K")] = new Size(5504, 3072),
        [("21:9", "4K")] = new Size(6336, 2688),
    };

    public DevilFruitSettings(Rhino.PersistentSettings settings)
    {
        // A null store throws at once, since every property reads through it.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // Only presence is tested, so an existing value is kept even if it lies outside
        // AspectRatioChoices; the getter deals with that case.
        if (!_settings.TryGetString(AspectRatioKey, out _))
            _settings.SetString(AspectRatioKey, DefaultAspectRatio);

        if (!_settings.TryGetString(ResolutionKey, out _))
            _settings.SetString(ResolutionKey, DefaultResolution);

        if (!_settings.TryGetString(ApiKeyKey, out _))
            _settings.SetString(ApiKeyKey, string.Empty);

        if (!_settings.TryGetString(SaveFolderKey, out _))
            _settings.SetString(SaveFolderKey, DefaultSaveFolder);

        if (!_settings.TryGetString(ScreenCaptureFolderKey, out _))
            _settings.SetString(ScreenCaptureFolderKey, DefaultScreenCaptureFolder);

        if (!_settings.TryGetBool(SaveScreenCaptureKey, out _))
            _settings.SetBool(SaveScreenCaptureKey, false);

        if (!_settings.TryGetString(SelectedPromptNameKey, out _))
            _settings.SetString(SelectedPromptNameKey, string.Empty);

        if (!_settings.TryGetBool(UseViewportAsReferenceKey, out _))
            _settings.SetBool(UseViewportAsReferenceKey, false);

        if (!_settings.TryGetString(VoiceNameKey, out _))
            _settings.SetString(VoiceNameKey, DefaultVoiceName);

        if (!_settings.TryGetInteger(CopilotPortKey, out _))
            _settings.SetInteger(CopilotPortKey, DefaultCopilotPort);

        // Uses the stored paths rather than the defaults, so a custom folder is created too;
        // CreateDirectory leaves an existing folder untouched.
        Directory.CreateDirectory(ScreenCaptureFolder);
        Directory.CreateDirectory(SaveFolder);
    }

    public string AspectRatio
    {
        get
        {
            var value = _settings.GetString(AspectRatioKey, DefaultAspectRatio);
            // A stored value outside the choices, such as "7:5", reads as "16:9" without rewriting
            // the store.
            return Array.IndexOf(AspectRatioChoices, value) >= 0 ? value : DefaultAspectRatio;
        }
        set
        {
            // Invalid values, including null, throw ArgumentException and leave the stored value
            // unchanged.
            if (Array.IndexOf(AspectRatioChoices, value) < 0)
                throw new ArgumentException($"Invalid aspect ratio '{value}'. Must be one of: {string.Join(", ", AspectRatioChoices)}.");
            _settings.SetString(AspectRatioKey, value);
        }
    }

    public string Resolution
    {
        get
        {
            var value = _settings.GetString(ResolutionKey, DefaultResolution);
            // A stored value other than 1K, 2K or 4K reads as 2K without rewriting the store.
            return Array.IndexOf(ResolutionChoices, value) >= 0 ? value : DefaultResolution;
        }
        set
        {
            if (Array.IndexOf(ResolutionChoices, value) < 0)
                throw new ArgumentException($"Invalid resolution '{value}'. Must be one of: {string.Join(", ", ResolutionChoices)}.");
            _settings.SetString(ResolutionKey, value);
        }
    }

    public string ApiKey
    {
        get => _settings.GetString(ApiKeyKey, string.Empty);
        // Null is stored as an empty string, the same value the constructor puts in place.
        set => _settings.SetString(ApiKeyKey, value ?? string.Empty);
    }

    public string SaveFolder
    {
        get => _settings.GetString(SaveFolderKey, DefaultSaveFolder);
        // Null resets to the default folder; any other value, including an empty string, is stored
        // unchecked and is not created here.
        set => _settings.SetString(SaveFolderKey, value ?? DefaultSaveFolder);
    }

    public string ScreenCaptureFolder
    {
        get => _settings.GetString(ScreenCaptureFolderKey, DefaultScreenCaptureFolder);
        // As with SaveFolder, null falls back to the default, and nothing is created here; the
        // folder command creates it on demand.
        set => _settings.SetString(ScreenCaptureFolderKey, value ?? DefaultScreenCaptureFolder);
    }

    public bool SaveScreenCapture
    {
        get => _settings.GetBool(SaveScreenCaptureKey, false);
        set => _settings.SetBool(SaveScreenCaptureKey, value);
    }

    public string SelectedPromptName
    {
        get => _settings.GetString(SelectedPromptNameKey, string.Empty);
        set => _settings.SetString(SelectedPromptNameKey, value ?? string.Empty);
    }

    public bool UseViewportAsReference
    {
        get => _settings.GetBool(UseViewportAsReferenceKey, false);
        set => _settings.SetBool(UseViewportAsReferenceKey, value);
    }

    public string VoiceName
    {
        get => _settings.GetString(VoiceNameKey, DefaultVoiceName);
        set => _settings.SetString(VoiceNameKey, value ?? DefaultVoiceName);
    }

    public int CopilotPort
    {
        get => _settings.GetInteger(CopilotPortKey, DefaultCopilotPort);
        // Any integer is stored; no port range check is made here.
        set => _settings.SetInteger(CopilotPortKey, value);
    }

    public double EditorWindowLeft
    {
        // NaN means the value was never saved; the constructor does not fill in these layout keys,
        // so they stay NaN until first set.
        get => _settings.TryGetDouble(EditorWindowLeftKey, out var v) ? v : double.NaN;
        set => _settings.SetDouble(EditorWindowLeftKey, value);
    }

    public double EditorWindowTop
    {
        get => _settings.TryGetDouble(EditorWindowTopKey, out var v) ? v : double.NaN;
        set => _settings.SetDouble(EditorWindowTopKey, value);
    }

    public double EditorWindowWidth
    {
        get => _settings.TryGetDouble(EditorWindowWidthKey, out var v) ? v : double.NaN;
        set => _settings.SetDouble(EditorWindowWidthKey, value);
    }

    public double EditorWindowHeight
    {
        get => _settings.TryGetDouble(EditorWindowHeightKey, out var v) ? v : double.NaN;
        set => _settings.SetDouble(EditorWindowHeightKey, value);
    }

    public double EditorGalleryWidth
    {
        get => _settings.TryGetDouble(EditorGalleryWidthKey, out var v) ? v : double.NaN;
        set => _settings.SetDouble(EditorGalleryWidthKey, value);
    }


}
