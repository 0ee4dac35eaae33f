/*
 * Lets the user pick a stored prompt, aspect ratio and resolution, then asks a worker to generate
 * an image from the prompt text alone or from the text plus a PNG capture of the active Rhino
 * viewport. Each returned image is decoded into a frozen in-memory bitmap, shown, written to the
 * configured save folder or the system temp folder, and appended to an in-window gallery. Several
 * generations can be in flight at once, up to a fixed limit; a shared counter drives the run
 * button, the task text and the progress bar. A preview mode temporarily swaps the displayed image
 * for a fresh viewport capture. The image frame is resized to keep the selected aspect ratio
 * inside its container.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DevilFruit.WorkerClasses;
using Rhino;

namespace DevilFruit
{
    public partial class ImageGeneratorWindow : Window
    {
        /// <summary>
        /// Upper bound on generations awaiting a result. OnRunClick refuses new runs at this count,
        /// and UpdateTaskCountText disables the run button once it is reached.
        /// </summary>
        private const int MaxConcurrentTasks = 4;

        /// <summary>
        /// Read when the controls load and written back on each accepted run or on Apply; the
        /// constructor rejects a null value for this or the storage.
        /// </summary>
        private readonly DevilFruitSettings _settings;
        private readonly PromptStorage _storage;
        /// <summary>
        /// Count of runs between their increment just before the worker call and their decrement in
        /// the finally block, so runs that fail or return nothing are counted too.
        /// </summary>
        private int _runningTasks;
        /// <summary>
        /// Prompt text used by the next run; a null or blank value stops OnRunClick before anything
        /// is persisted.
        /// </summary>
        private string? _selectedPromptText;
        /// <summary>
        /// File behind the generated image last shown; used as the drag source and as the copy
        /// source for Save As. Each finished run and each gallery move sets it, while entering
        /// preview leaves it pointing at the last generated file.
        /// </summary>
        private string? _lastSavedImagePath;
        /// <summary>
        /// Kept in step with _lastSavedImagePath: true when that file was written to the temp
        /// folder because no save folder was set.
        /// </summary>
        private bool _lastImageIsTemp;
        /// <summary>
        /// True while a viewport capture is displayed in place of the generated image.
        /// </summary>
        private bool _previewActive;
        /// <summary>
        /// Image that was on screen when preview began; RestoreFromPreview falls back to it only
        /// while the gallery is empty.
        /// </summary>
        private ImageSource? _savedImageSource;

        /// <summary>
        /// One generated image of this window's session: the decoded bitmap, the path it was
        /// written to, and whether that path is in the temp folder.
        /// </summary>
        private class GalleryItem
        {
            public BitmapSource Image { get; set; } = null!;
            public string FilePath { get; set; } = null!;
            public bool IsTemp { get; set; }
        }

        private readonly System.Collections.Generic.List<GalleryItem> _gallery = new System.Collections.Generic.List<GalleryItem>();
        /// <summary>
        /// Index of the displayed gallery item, -1 until the first image arrives; items are only
        /// appended, so after that it stays within the list.
        /// </summary>
        private int _galleryIndex = -1;

        /// <summary>
        /// The named XAML elements exist only after InitializeComponent, so LoadControls must run
        /// after it.
        /// </summary>
        public ImageGeneratorWindow(DevilFruitSettings settings, PromptStorage storage)
        {
            _settings = settings ?? throw new System.ArgumentNullException(nameof(settings));
            _storage = storage ?? throw new System.ArgumentNullException(nameof(storage));

            InitializeComponent();
            LoadControls();
        }

        /// <summary>
        /// Binds the combo boxes to the stored prompt names and the settings' choice lists, then
        /// re-applies the saved selections. A saved prompt name is selected only if storage still
        /// holds it; selecting it raises OnPromptSelected, which loads its text.
        /// </summary>
        private void LoadControls()
        {
            var names = _storage.GetPromptNames();
            PromptComboBox.ItemsSource = names;

            // Restore selected prompt
            var selectedName = _settings.SelectedPromptName;
            if (!string.IsNullOrEmpty(selectedName) && names.Contains(selectedName))
            {
                PromptComboBox.SelectedItem = selectedName;
            }

            AspectRatioComboBox.ItemsSource = DevilFruitSettings.AspectRatioChoices;
            AspectRatioComboBox.SelectedItem = _settings.AspectRatio;

            ResolutionComboBox.ItemsSource = DevilFruitSettings.ResolutionChoices;
            ResolutionComboBox.SelectedItem = _settings.Resolution;

            UseViewportCheckBox.IsChecked = _settings.UseViewportAsReference;
            PreviewCompositionButton.IsEnabled = _settings.UseViewportAsReference;

            UpdateTaskCountText();
            UpdatePlaceholderText();
        }

        /// <summary>
        /// Only a string selection loads text; clearing the selection keeps the previously loaded
        /// text.
        /// </summary>
        private void OnPromptSelected(object sender, SelectionChangedEventArgs e)
        {
            if (PromptComboBox.SelectedItem is string name)
            {
                _selectedPromptText = _storage.GetPrompt(name);
            }
        }

        /// <summary>
        /// The editor gets both the storage and the settings, so once the modal dialog closes the
        /// name list is rebound and the selection is reread from the settings. It is re-applied
        /// only if that name still exists.
        /// </summary>
        private void OnEditPromptsClick(object sender, RoutedEventArgs e)
        {
            var window = new PromptEditorWindow(_storage, _settings)
            {
                Owner = this
            };
            window.ShowDialog();

            var names = _storage.GetPromptNames();
            PromptComboBox.ItemsSource = names;
            var selected = _settings.SelectedPromptName;
            if (!string.IsNullOrEmpty(selected) && names.Contains(selected))
            {
                PromptComboBox.SelectedItem = selected;
            }
        }

        /// <summary>
        /// Renders the active view of the active document at the requested pixel size and returns
        /// it as PNG bytes. It returns null when there is no active document or view, or when the
        /// capture yields no bitmap. The bitmap and the stream are disposed on return.
        /// </summary>
        private byte[]? CaptureViewportImage(System.Drawing.Size captureSize)
        {
            var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
            if (view is null)
                return null;

            using var bitmap = view.CaptureToBitmap(captureSize);
            if (bitmap is null)
                return null;

            using var ms = new MemoryStream();
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return ms.ToArray();
        }

        /// <summary>
        /// Checks run in order: the task limit, the prompt, then the API key. Each failing check
        /// returns before any setting is written. Everything the generation needs is copied into
        /// locals before the first await, so later changes in the window don't affect a run in
        /// progress. Runs may overlap; each one that finishes replaces the displayed image and
        /// moves the gallery to its newest item.
        /// </summary>
        private async void OnRunClick(object sender, RoutedEventArgs e)
        {
            if (_runningTasks >= MaxConcurrentTasks)
            {
                MessageBox.Show(
                    $"Maximum of {MaxConcurrentTasks} concurrent tasks reached. Please wait for a task to finish.",
                    "DevilFruit Image Generator",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Refresh selected prompt (may have changed via dropdown)
            if (PromptComboBox.SelectedItem is string selectedName)
            {
                _selectedPromptText = _storage.GetPrompt(selectedName);
            }

            // If nothing is selected, the text from an earlier selection is still used.
            if (string.IsNullOrWhiteSpace(_selectedPromptText))
            {
                MessageBox.Show("Please select a prompt before generating.", "DevilFruit Image Generator",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A missing key shows the dedicated dialog instead of a message box.
            var apiKey = _settings.ApiKey;
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                new ApiKeyErrorWindow { Owner = this }.ShowDialog();
                return;
            }

            // Persist selected values
            if (AspectRatioComboBox.SelectedItem is string ar) _settings.AspectRatio = ar;
            if (ResolutionComboBox.SelectedItem is string res) _settings.Resolution = res;
            if (PromptComboBox.SelectedItem is string promptName) _settings.SelectedPromptName = promptName;
            // Settings are persisted only here, after all checks pass, so a rejected click leaves
            // them unchanged.
            _settings.UseViewportAsReference = UseViewportCheckBox.IsChecked == true;

            // Capture values BEFORE the async operation
            var promptText = _selectedPromptText!;
            var aspectRatio = _settings.AspectRatio;
            var resolution = _settings.Resolution;
            var saveFolder = _settings.SaveFolder;
            bool useViewport = UseViewportCheckBox.IsChecked == true;

            // Capture viewport on UI thread before going async
            byte[]? viewportImage = null;
            if (useViewport)
            {
                // Capture size comes from the same ratio and resolution sent to the worker, so the
                // reference image has the output's proportions.
                var captureSize = DevilFruitSettings.GetImageSize(aspectRatio, resolution);
                viewportImage = CaptureViewportImage(captureSize);

                // A failed capture cancels the whole run rather than falling back to text-only
                // generation.
                if (viewportImage is null)
                {
                    MessageBox.Show("Could not capture the active viewport. Please ensure a viewport is open.",
                        "DevilFruit Image Generator", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Auto-save screen capture if setting is enabled
                if (_settings.SaveScreenCapture)
                {
                    var scFolder = _settings.ScreenCaptureFolder;
                    if (!string.IsNullOrWhiteSpace(scFolder))
                    {
                        // The timestamp goes down to milliseconds; the write happens before
                        // generation starts, so it is kept even if generation later fails.
                        var scFileName = $"ScreenCapture_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}.png";
                        var scPath = Path.Combine(scFolder, scFileName);
                        try
                        {
                            Directory.CreateDirectory(scFolder);
                            File.WriteAllBytes(scPath, viewportImage);
                        }
                        catch
                        {
                            // Silently ignore screen capture save errors
                        }
                    }
                }
            }

            // Track concurrent tasks
            System.Threading.Interlocked.Increment(ref _runningTasks);
            // The counter is raised before the first await, so a second click handled while this
            // run waits already sees it.
            UpdateTaskCountText();
            UpdateProgressBar();

            try
            {
                byte[]? imageBytes;

                // viewportImage is never null when useViewport is true, since a failed capture
                // returned above; that branch sends the capture as the reference image.
                if (useViewport && viewportImage is not null)
                {
                    var worker = new ImageTextToImageWorker(apiKey);
                    imageBytes = await worker.GenerateAsync(promptText, viewportImage, aspectRatio, resolution);
                }
                else
                {
                    var worker = new TextToImageWorker(apiKey);
                    imageBytes = await worker.GenerateAsync(promptText, aspectRatio, resolution);
                }

                // A null result only shows a message: no file is written and the gallery is
                // unchanged.
                if (imageBytes is not null)
                {
                    string savedPath;

                    // Create BitmapImage (stays in memory — no locked file)
                    var bitmap = new BitmapImage();
                    // OnLoad makes EndInit decode the whole stream, so the MemoryStream can be
                    // disposed right after; Freeze makes the bitmap immutable and usable from any
                    // thread.
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = ms;
                        bitmap.EndInit();
                        bitmap.Freeze();
                    }
                    GeneratedImage.Source = bitmap;
                    PlaceholderText.Visibility = System.Windows.Visibility.Collapsed;

                    // Reset preview state
                    _previewActive = false;
                    // A new image ends any preview; the stored pre-preview source is discarded
                    // rather than restored.
                    _savedImageSource = null;
                    PreviewCompositionButton.Content = "Preview Composition";

                    // Save the file (async, preferably to user save folder)
                    var fileName = $"DevilFruit_{System.DateTime.Now:yyyyMMdd_HHmmss_fff}_{System.Guid.NewGuid().ToString("N").Substring(0, 6)}.png";
                    bool isTemp;

                    if (!string.IsNullOrWhiteSpace(saveFolder))
                    {
                        // Folder creation runs on the UI thread and the write runs on the thread
                        // pool. If either throws, the catch below reports a generation failure;
                        // the image stays displayed but is not added to the gallery.
                        Directory.CreateDirectory(saveFolder);
                        savedPath = Path.Combine(saveFolder, fileName);
                        await System.Threading.Tasks.Task.Run(() => File.WriteAllBytes(savedPath, imageBytes));
                        isTemp = false;
                    }
                    else
                    {
                        // With no save folder, the file goes to the system temp path and is marked
                        // as temporary.
                        var tempFolder = Path.GetTempPath();
                        savedPath = Path.Combine(tempFolder, fileName);
                        await System.Threading.Tasks.Task.Run(() => File.WriteAllBytes(savedPath, imageBytes));
                        isTemp = true;
                    }

                    // Store paths for dragging and saving
                    _lastSavedImagePath = savedPath;
                    _lastImageIsTemp = isTemp;

                    // Add to gallery
                    _gallery.Add(new GalleryItem
                    {
                        Image = bitmap,
                        FilePath = savedPath,
                        IsTemp = isTemp
                    });
                    // The newest image becomes current even if the user was browsing older items.
                    _galleryIndex = _gallery.Count - 1;
                    UpdateGalleryControls();
                }
                else
                {
                    MessageBox.Show("No image was returned by the API.", "DevilFruit Image Generator",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the worker and from saving the file both land here and are
                // sorted by their message text.
                if (IsApiKeyError(ex))
                {
                    new ApiKeyErrorWindow { Owner = this }.ShowDialog();
                }
                else
                {
                    MessageBox.Show($"Image generation failed:\n{ex.Message}", "DevilFruit Image Generator",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                // Runs after success, failure or a null result, so every increment above is
                // matched.
                System.Threading.Interlocked.Decrement(ref _runningTasks);
                UpdateTaskCountText();
                UpdateProgressBar();
            }
        }

        /// <summary>
        /// Run becomes enabled again as soon as the count drops below the limit.
        /// </summary>
        private void UpdateTaskCountText()
        {
            TaskCountText.Text = $"Running: {_runningTasks} / {MaxConcurrentTasks}";
            RunButton.IsEnabled = _runningTasks < MaxConcurrentTasks;
        }

        /// <summary>
        /// The indeterminate bar is shown while at least one run is in flight and hidden when none
        /// are.
        /// </summary>
        private void UpdateProgressBar()
        {
            if (_runningTasks > 0)
            {
                GenerationProgressBar.IsIndeterminate = true;
                GenerationProgressBar.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                GenerationProgressBar.IsIndeterminate = false;
                GenerationProgressBar.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the configured save folder through the shell. Images written to the temp folder
        /// because no folder was set cannot be reached this way.
        /// </summary>
        private void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            var folder = _settings.SaveFolder;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                MessageBox.Show("No save folder is configured or the folder does not exist. Please set a save folder in the Settings window.",
                    "DevilFruit Image Generator", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Could not open the folder:\n{ex.Message}", "DevilFruit Image Generator",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Any mouse move with the left button down starts a drag. The saved file is offered as a
        /// FileDrop with Copy effect, so other applications receive the file path. DoDragDrop does
        /// not return until the drag ends.
        /// </summary>
        private void OnImageMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed &&
                !string.IsNullOrEmpty(_lastSavedImagePath) &&
                File.Exists(_lastSavedImagePath))
            {
                var data = new System.Windows.DataObject(System.Windows.DataFormats.FileDrop,
                    new[] { _lastSavedImagePath! });
                System.Windows.DragDrop.DoDragDrop(GeneratedImage, data, System.Windows.DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Decides from message text whether an error means a bad or rejected key. It matches "API
        /// key" in any case, " 401" or " 403" with a leading space and exact case, or the status
        /// names in any case. Otherwise it repeats the test on the inner exception. For example,
        /// "Response status code does not indicate success: 401 (Unauthorized)." contains " 401"
        /// and returns true.
        /// </summary>
        internal static bool IsApiKeyError(System.Exception ex)
        {
            var msg = ex.Message ?? string.Empty;
            if (msg.IndexOf("API key", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf(" 401", System.StringComparison.Ordinal) >= 0 ||
                msg.IndexOf(" 403", System.StringComparison.Ordinal) >= 0) return true;
            if (msg.IndexOf("UNAUTHENTICATED", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("PERMISSION_DENIED", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (ex.InnerException is not null) return IsApiKeyError(ex.InnerException);
            return false;
        }

        /// <summary>
        /// Copies whatever is displayed, including a preview capture; non-bitmap sources are
        /// ignored.
        /// </summary>
        private void OnCopyImage(object sender, RoutedEventArgs e)
        {
            if (GeneratedImage.Source is System.Windows.Media.Imaging.BitmapSource imageSource)
            {
                System.Windows.Clipboard.SetImage(imageSource);
            }
        }

        /// <summary>
        /// When the last saved file still exists it is copied unchanged, overwriting the chosen
        /// target. Only when it is missing is the displayed bitmap encoded from memory. A null
        /// source returns before the dialog opens.
        /// </summary>
        private void OnSaveImageAs(object sender, RoutedEventArgs e)
        {
            if (GeneratedImage.Source is null)
                return;

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG Image|*.png|JPEG Image|*.jpg|All Files|*.*",
                DefaultExt = ".png",
                FileName = $"DevilFruit_{System.DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_lastSavedImagePath) && File.Exists(_lastSavedImagePath))
                    {
                        File.Copy(_lastSavedImagePath, dialog.FileName, overwrite: true);
                    }
                    else if (GeneratedImage.Source is System.Windows.Media.Imaging.BitmapSource bitmapSource)
                    {
                        // Fallback: encode from memory
                        BitmapEncoder encoder;
                        // The extension is lowercased, so ".JPG" also selects JPEG; any other
                        // extension gets PNG.
                        var lower = Path.GetExtension(dialog.FileName)?.ToLowerInvariant();
                        if (lower == ".jpg" || lower == ".jpeg")
                            encoder = new JpegBitmapEncoder();
                        else
                            encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
                        using var fs = new FileStream(dialog.FileName, FileMode.Create);
                        encoder.Save(fs);
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show($"Could not save the image:\n{ex.Message}", "DevilFruit Image Generator",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Preview is only available while the viewport option is checked; unchecking it during
        /// preview restores the generated image.
        /// </summary>
        private void OnUseViewportCheckedChanged(object sender, RoutedEventArgs e)
        {
            bool isChecked = UseViewportCheckBox.IsChecked == true;
            PreviewCompositionButton.IsEnabled = isChecked;

            if (!isChecked && _previewActive)
            {
                RestoreFromPreview();
            }
        }

        /// <summary>
        /// Toggles preview. The capture is sized from the current combo selections, or 16:9 at 1K
        /// if none, so it shows how the viewport will be framed for generation.
        /// </summary>
        private void OnPreviewCompositionClick(object sender, RoutedEventArgs e)
        {
            if (_previewActive)
            {
                RestoreFromPreview();
            }
            else
            {
                // Capture viewport and show in image container
                var aspectRatio = (AspectRatioComboBox?.SelectedItem as string) ?? "16:9";
                var resolution = (ResolutionComboBox?.SelectedItem as string) ?? "1K";
                var captureSize = DevilFruitSettings.GetImageSize(aspectRatio, resolution);
                var viewportImage = CaptureViewportImage(captureSize);

                if (viewportImage is null)
                {
                    MessageBox.Show("Could not capture the active viewport. Please ensure a viewport is open.",
                        "DevilFruit Image Generator", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Save current image source
                _savedImageSource = GeneratedImage.Source;

                // Decoded the same way as generated images, so the capture bytes are not held
                // after this block.
                var bitmap = new BitmapImage();
                using (var ms = new MemoryStream(viewportImage))
                {
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                    bitmap.Freeze();
                }
                GeneratedImage.Source = bitmap;
                PlaceholderText.Visibility = System.Windows.Visibility.Collapsed;

                _previewActive = true;
                PreviewCompositionButton.Content = "Hide Preview";
            }
        }

        /// <summary>
        /// The current gallery item wins over the saved source, and the path fields are re-synced
        /// to it. The saved source is used only when the gallery is empty; if it was null too, the
        /// placeholder returns.
        /// </summary>
        private void RestoreFromPreview()
        {
            if (_galleryIndex >= 0 && _galleryIndex < _gallery.Count)
            {
                var item = _gallery[_galleryIndex];
                GeneratedImage.Source = item.Image;
                _lastSavedImagePath = item.FilePath;
                _lastImageIsTemp = item.IsTemp;
                PlaceholderText.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                GeneratedImage.Source = _savedImageSource;
                PlaceholderText.Visibility = _savedImageSource is null
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }

            _savedImageSource = null;
            _previewActive = false;
            PreviewCompositionButton.Content = "Preview Composition";
        }

        private void OnPrevImageClick(object sender, RoutedEventArgs e)
        {
            // Bounds checks keep the index in range even if the handler fires while the button
            // should be disabled.
            if (_gallery.Count == 0 || _galleryIndex <= 0) return;
            _galleryIndex--;
            ShowGalleryImage();
        }

        private void OnNextImageClick(object sender, RoutedEventArgs e)
        {
            // Mirrors the check in OnPrevImageClick for the upper end.
            if (_gallery.Count == 0 || _galleryIndex >= _gallery.Count - 1) return;
            _galleryIndex++;
            ShowGalleryImage();
        }

        /// <summary>
        /// Leaving preview through navigation drops the saved source without restoring it, because
        /// the chosen gallery item replaces it anyway.
        /// </summary>
        private void ShowGalleryImage()
        {
            if (_galleryIndex < 0 || _galleryIndex >= _gallery.Count) return;

            // Exit preview mode if active
            if (_previewActive)
            {
                _previewActive = false;
                _savedImageSource = null;
                PreviewCompositionButton.Content = "Preview Composition";
            }

            var item = _gallery[_galleryIndex];
            GeneratedImage.Source = item.Image;
            _lastSavedImagePath = item.FilePath;
            _lastImageIsTemp = item.IsTemp;
            PlaceholderText.Visibility = System.Windows.Visibility.Collapsed;
            UpdateGalleryControls();
        }

        /// <summary>
        /// Shows a one-based position; for example, index 0 of 3 items gives "1 / 3" with Prev
        /// disabled and Next enabled.
        /// </summary>
        private void UpdateGalleryControls()
        {
            var total = _gallery.Count;
            if (total == 0)
            {
                GalleryCountText.Text = "";
                PrevImageButton.IsEnabled = false;
                NextImageButton.IsEnabled = false;
            }
            else
            {
                GalleryCountText.Text = $"{_galleryIndex + 1} / {total}";
                PrevImageButton.IsEnabled = _galleryIndex > 0;
                NextImageButton.IsEnabled = _galleryIndex < total - 1;
            }
        }

        /// <summary>
        /// Writes the same four values an accepted run writes, without generating.
        /// </summary>
        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // Persist all settings from this window
            if (AspectRatioComboBox.SelectedItem is string ar) _settings.AspectRatio = ar;
            if (ResolutionComboBox.SelectedItem is string res) _settings.Resolution = res;
            if (PromptComboBox.SelectedItem is string promptName) _settings.SelectedPromptName = promptName;
            _settings.UseViewportAsReference = UseViewportCheckBox.IsChecked == true;
            // Save folder, screen capture folder, save screen capture, API key are set in the Settings window
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A new ratio reshapes the frame and updates the ratio shown in the placeholder.
        /// </summary>
        private void OnAspectRatioChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyAspectRatio();
            UpdatePlaceholderText();
        }

        /// <summary>
        /// Keeps the frame fitted as the container is resized.
        /// </summary>
        private void OnImageAreaSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyAspectRatio();
        }

        /// <summary>
        /// Returns without effect if the placeholder element isn't created yet; an empty selection
        /// leaves only the message.
        /// </summary>
        private void UpdatePlaceholderText()
        {
            if (PlaceholderText is null) return;
            var ratio = (AspectRatioComboBox?.SelectedItem as string) ?? "";
            PlaceholderText.Text = $"GENERATED IMAGE WILL BE SHOWN HERE\n{ratio}";
        }

        /// <summary>
        /// Fits the inner frame inside the container at the selected "w:h" ratio. It falls back to
        /// 16:9 when the text is missing, doesn't split into two parts, doesn't parse, or is not
        /// positive. For example, a 800×600 container (1.333) with 16:9 (1.778) fills the width:
        /// 800×450. With 9:16 (0.5625) it fills the height: 337.5×600.
        /// </summary>
        private void ApplyAspectRatio()
        {
            if (ImageAreaBorder is null || ImageInnerBorder is null) return;
            var outerW = ImageAreaBorder.ActualWidth;
            var outerH = ImageAreaBorder.ActualHeight;
            // Before the first layout pass the actual size is zero, so nothing is set; the
            // size-changed handler fits the frame once layout runs.
            if (outerW <= 0 || outerH <= 0) return;

            double w = 16, h = 9;
            if (AspectRatioComboBox?.SelectedItem is string ratioStr)
            {
                var parts = ratioStr.Split(':');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], out var pw) &&
                    double.TryParse(parts[1], out var ph) &&
                    pw > 0 && ph > 0)
                {
                    w = pw;
                    h = ph;
                }
            }

            double targetAr = w / h;
            double outerAr = outerW / outerH;

            if (targetAr > outerAr)
            {
                ImageInnerBorder.Width = outerW;
                ImageInnerBorder.Height = outerW / targetAr;
            }
            else
            {
                ImageInnerBorder.Height = outerH;
                ImageInnerBorder.Width = outerH * targetAr;
            }
        }
    }
}
