/*
 * Lets the user pick .3dm asset files from one subfolder of a base folder and hands back their
 * full paths when the dialog closes with a true result. Loading the folders selects the first one,
 * which fires the folder handler, which lists that folder's files as AssetItem objects and starts
 * a background task that fills in preview thumbnails. Each item's IsSelected changes are mirrored
 * into a case-insensitive path set, and that set, not the visible list, is what Insert copies out.
 * Switching folders while anything is selected asks for confirmation and clears the set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using Rhino.FileIO;

namespace DevilFruit
{
    public partial class AssetSelectionWindow : Window
    {
        private string _baseAssetsFolder;

        /// <summary>
        /// Filled only by the Insert button; it stays empty after Cancel or any other way of
        /// closing the window.
        /// </summary>
        public List<string> SelectedAssetPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Paths of checked items; OrdinalIgnoreCase makes two paths that differ only in letter
        /// case one entry.
        /// </summary>
        private HashSet<string> _globalSelectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AssetSelectionWindow(string assetsFolder)
        {
            InitializeComponent();
            _baseAssetsFolder = assetsFolder;
            LoadFolders();
        }

        private void LoadFolders()
        {
            if (!Directory.Exists(_baseAssetsFolder))
            {
                MessageBox.Show($"Assets folder not found: {_baseAssetsFolder}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Starts empty so a failed directory read still binds an empty list and leaves no
            // folder selected.
            List<DirectoryInfo> directories = new List<DirectoryInfo>();
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(_baseAssetsFolder);
                directories = dirInfo.GetDirectories("*", SearchOption.TopDirectoryOnly).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading assets folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            FoldersListBox.ItemsSource = directories;

            if (directories.Count > 0)
            {
                // Setting the index raises FoldersListBox_SelectionChanged, which loads the first
                // folder's files.
                FoldersListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Set while the handler puts the previous folder back, so the SelectionChanged raised by
        /// that reset returns at once instead of asking again.
        /// </summary>
        private bool _isHandlingFolderChange = false;
        private void FoldersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isHandlingFolderChange) return;

            if (_globalSelectedPaths.Count > 0)
            {
                var result = MessageBox.Show(
                    "Switching categories will clear your current selections. Do you want to proceed?",
                    "Clear Selections?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.No)
                {
                    _isHandlingFolderChange = true;
                    // RemovedItems holds the folder selected before the click; if there was none,
                    // the list is left with no selection.
                    if (e.RemovedItems.Count > 0)
                        FoldersListBox.SelectedItem = e.RemovedItems[0];
                    else
                        FoldersListBox.SelectedItem = null;
                    _isHandlingFolderChange = false;
                    return;
                }
                
                // Cleared only after the user agrees, and before the new folder's items are built,
                // so none of them start selected.
                _globalSelectedPaths.Clear();
            }

            if (FoldersListBox.SelectedItem is DirectoryInfo selectedDir)
            {
                LoadFiles(selectedDir.FullName);
            }
            else
            {
                FilesListBox.ItemsSource = null;
            }
        }

        private void AssetItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Keeps the selection set in step with the checkboxes; HashSet Add and Remove ignore
            // duplicates and missing entries.
            if (e.PropertyName == nameof(AssetItem.IsSelected) && sender is AssetItem item)
            {
                if (item.IsSelected)
                {
                    _globalSelectedPaths.Add(item.FullPath);
                }
                else
                {
                    _globalSelectedPaths.Remove(item.FullPath);
                }
            }
        }

        private void LoadFiles(string folderPath)
        {
            if (!Directory.Exists(folderPath)) return;

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(folderPath);
                // Only .3dm files directly in the folder are listed; subfolders are not searched.
                List<FileInfo> assetFiles = dirInfo.GetFiles("*.3dm", SearchOption.TopDirectoryOnly).ToList();

                List<AssetItem> assetItems = new List<AssetItem>();
                foreach (FileInfo fi in assetFiles)
                {
                    // IsSelected is set here, before the PropertyChanged handler is attached
                    // below, so restoring it from the set does not write back into the set.
                    var item = new AssetItem
                    {
                        Name = fi.Name,
                        FullPath = fi.FullName,
                        Thumbnail = null, // Load lazily
                        IsSelected = _globalSelectedPaths.Contains(fi.FullName)
                    };
                    item.PropertyChanged += AssetItem_PropertyChanged;
                    assetItems.Add(item);
                }

                FilesListBox.ItemsSource = assetItems;

                // Load thumbnails asynchronously
                System.Threading.Tasks.Task.Run(() =>
                {
                    // Runs on a thread-pool thread over the same list that was just bound; a file
                    // whose preview is missing or unreadable keeps a null thumbnail and the loop
                    // moves on.
                    foreach (var item in assetItems)
                    {
                        try
                        {
                            System.Drawing.Bitmap bmp = File3dm.ReadPreviewImage(item.FullPath);
                            if (bmp != null)
                            {
                                // The bitmap from the .3dm file is re-encoded as PNG in memory so
                                // WPF can decode it as a BitmapImage.
                                using (MemoryStream memory = new MemoryStream())
                                {
                                    bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                                    memory.Position = 0;
                                    var bitmapImage = new BitmapImage();
                                    bitmapImage.BeginInit();
                                    bitmapImage.StreamSource = memory;
                                    // OnLoad makes EndInit read the whole stream, so the image
                                    // stays valid after the MemoryStream is disposed.
                                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                                    bitmapImage.EndInit();
                                    // Freezing lets the UI thread use an image that was created on
                                    // this worker thread.
                                    bitmapImage.Freeze();

                                    // Thumbnail raises PropertyChanged for the bound view, so it
                                    // is assigned on the UI thread; Invoke waits until that is
                                    // done.
                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        item.Thumbnail = bitmapImage;
                                    });
                                }
                                bmp.Dispose();
                            }
                        }
                        catch { }
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reading files: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void InsertButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedAssetPaths.Clear();
            // Copies the set in its enumeration order, not the order items were checked, and holds
            // picks from the current folder only, since switching folders clears the set.
            SelectedAssetPaths.AddRange(_globalSelectedPaths);

            if (SelectedAssetPaths.Count == 0)
            {
                MessageBox.Show("Please select at least one asset file.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A ShowDialog caller gets true and can then read SelectedAssetPaths.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
