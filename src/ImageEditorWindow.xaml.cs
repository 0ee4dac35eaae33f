/*
 * Edits a picked image with a picked prompt: the constructor restores the layout, lists the stored
 * prompt names and fills a gallery from the image files of the save folder. Run checks three
 * things in turn: a prompt with text, a picked gallery image and an API key. It then sends the
 * image bytes and prompt text to ImageTextToImageWorker, saves the returned bytes as a new PNG in
 * the save folder and selects it in the gallery. The shared DevilFruitSettings object supplies the
 * start values, and the selection, splitter and closing handlers write the user's choices back
 * into it.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using DevilFruit.WorkerClasses;

namespace DevilFruit;

/// <summary>
/// Sends the picked image of the save folder with the picked prompt to ImageTextToImageWorker;
/// the result is saved in the same folder and added to the gallery.
/// </summary>
public partial class ImageEditorWindow : Window
{
    private const string Caption = "DevilFruit Image Editor";

    private readonly DevilFruitSettings _settings;
    private readonly PromptStorage _storage;
    /// <summary>
    /// Bound as the gallery list's ItemsSource, so every item added here appears in the list
    /// without further calls.
    /// </summary>
    private readonly ObservableCollection<GalleryItem> _gallery = new();

    /// <summary>
    /// One gallery entry: the full file path, the file name shown from it and a thumbnail decoded
    /// at 160 pixels wide.
    /// </summary>
    public class GalleryItem
    {
        public string FilePath { get; set; }
        public string Name => Path.GetFileName(FilePath);
        public BitmapSource Thumbnail { get; set; }
    }

    public ImageEditorWindow(DevilFruitSettings settings, PromptStorage storage)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));

        // InitializeComponent must run first, because the three steps after it set named controls
        // such as PromptComboBox and GalleryColumn.
        InitializeComponent();
        RestoreLayout();
        LoadPrompts();
        LoadGallery();
    }

    private void RestoreLayout()
    {
        // NaN means never saved; the geometry is only restored when all four values exist.
        double left = _settings.EditorWindowLeft, top = _settings.EditorWindowTop;
        double width = _settings.EditorWindowWidth, height = _settings.EditorWindowHeight;
        if (!double.IsNaN(left) && !double.IsNaN(top) && !double.IsNaN(width) && !double.IsNaN(height))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = left; Top = top;
            Width = width; Height = height;
        }

        // A zero or negative stored width is ignored as well as NaN, so the column keeps its XAML
        // width.
        var galleryWidth = _settings.EditorGalleryWidth;
        if (!double.IsNaN(galleryWidth) && galleryWidth > 0)
            GalleryColumn.Width = new GridLength(galleryWidth);
    }

    private void LoadPrompts()
    {
        var names = _storage.GetPromptNames();
        PromptComboBox.ItemsSource = names;

        var selectedName = _settings.SelectedPromptName;
        // A stored name no longer among the prompts leaves the box unselected rather than failing.
        if (!string.IsNullOrEmpty(selectedName) && names.Contains(selectedName))
            PromptComboBox.SelectedItem = selectedName;
    }

    private void LoadGallery()
    {
        GalleryListBox.ItemsSource = _gallery;
        var folder = _settings.SaveFolder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        // Extensions are lowercased before the check, so "photo.PNG" is listed too. Files are
        // ordered oldest first by write time, so results added by Run at the end keep that order.
        var extensions = new[] { ".png", ".jpg", ".jpeg" };
        foreach (var file in Directory.EnumerateFiles(folder)
                     .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                     .OrderBy(File.GetLastWriteTime))
        {
            // A file that cannot be decoded is left out of the gallery.
            try { _gallery.Add(new GalleryItem { FilePath = file, Thumbnail = LoadBitmap(File.ReadAllBytes(file), 160) }); }
            catch { }
        }
    }

    // Decoded in memory (OnLoad), so no file stays locked; a decode width of 0 keeps full size.
    private static BitmapImage LoadBitmap(byte[] bytes, int decodeWidth = 0)
    {
        var bitmap = new BitmapImage();
        using (var ms = new MemoryStream(bytes))
        {
            // The stream may be disposed right after EndInit because OnLoad decodes everything
            // then; Freeze makes the bitmap read-only so it can be used from any thread.
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodeWidth;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
        }
        return bitmap;
    }

    private void OnPromptSelected(object sender, SelectionChangedEventArgs e)
    {
        // Written to the settings on every change, not only on close.
        if (PromptComboBox.SelectedItem is string name)
            _settings.SelectedPromptName = name;
    }

    private void OnGallerySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first, so a failed load or an empty selection leaves no stale image and the
        // placeholder shows.
        PickedImage.Source = null;
        if (GalleryListBox.SelectedItem is GalleryItem item)
        {
            // A file removed or changed since the gallery was filled just shows the placeholder.
            try { PickedImage.Source = LoadBitmap(File.ReadAllBytes(item.FilePath)); }
            catch { }
        }
        PlaceholderText.Visibility = PickedImage.Source is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        // The text is looked up at click time, so a prompt whose stored text is empty or blank
        // counts as no prompt.
        var promptText = PromptComboBox.SelectedItem is string name ? _storage.GetPrompt(name) : null;
        if (string.IsNullOrWhiteSpace(promptText))
        {
            MessageBox.Show("Please select a prompt before generating.", Caption,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (GalleryListBox.SelectedItem is not GalleryItem picked)
        {
            MessageBox.Show("Please pick an image from the gallery before generating.", Caption,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var apiKey = _settings.ApiKey;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            new ApiKeyErrorWindow { Owner = this }.ShowDialog();
            return;
        }

        // Read before the first await; the request uses the settings' aspect ratio and resolution
        // as they stand at that moment.
        var saveFolder = _settings.SaveFolder;
        SetBusy(true);
        try
        {
            // The file is read off the UI thread; a picked file deleted since listing throws here
            // and ends in the failure message below.
            var imageBytes = await Task.Run(() => File.ReadAllBytes(picked.FilePath));
            var worker = new ImageTextToImageWorker(apiKey);
            var result = await worker.GenerateAsync(promptText, imageBytes, _settings.AspectRatio, _settings.Resolution);
            // The early return still passes through finally, so the busy state is reset.
            if (result is null)
            {
                MessageBox.Show("No image was returned by the API.", Caption,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Same file naming as ImageGeneratorWindow.
            var fileName = $"DevilFruit_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.png";
            // The name joins a millisecond timestamp with six hex digits of a new GUID, so two
            // saves in the same millisecond still differ; CreateDirectory makes a missing save
            // folder first.
            Directory.CreateDirectory(saveFolder);
            var savedPath = Path.Combine(saveFolder, fileName);
            await Task.Run(() => File.WriteAllBytes(savedPath, result));

            // The thumbnail comes from the returned bytes in memory, not by reading the saved file
            // again.
            var item = new GalleryItem { FilePath = savedPath, Thumbnail = LoadBitmap(result, 160) };
            _gallery.Add(item);
            // Selecting the new item shows it large.
            GalleryListBox.SelectedItem = item;
            GalleryListBox.ScrollIntoView(item);
        }
        catch (Exception ex)
        {
            // IsApiKeyError sorts key failures into the key dialog; every other exception shows
            // its message.
            if (ImageGeneratorWindow.IsApiKeyError(ex))
            {
                new ApiKeyErrorWindow { Owner = this }.ShowDialog();
            }
            else
            {
                MessageBox.Show($"Image generation failed:\n{ex.Message}", Caption,
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        // One run at a time: Run stays disabled until the request ends.
        RunButton.IsEnabled = !busy;
        GenerationProgressBar.IsIndeterminate = busy;
        GenerationProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnGallerySplitterDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // ActualWidth is the width after the drag, which RestoreLayout applies on the next
        // opening.
        _settings.EditorGalleryWidth = GalleryColumn.ActualWidth;
    }

    private void OnWindowClosing(object sender, CancelEventArgs e)
    {
        // RestoreBounds keeps the normal-state geometry when the window is maximized or minimized.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        // Nothing is stored when RestoreBounds is empty, so the last saved geometry stays.
        if (bounds.IsEmpty) return;
        _settings.EditorWindowLeft = bounds.Left;
        _settings.EditorWindowTop = bounds.Top;
        _settings.EditorWindowWidth = bounds.Width;
        _settings.EditorWindowHeight = bounds.Height;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
