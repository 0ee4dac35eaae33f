/*
 * Holds one selectable asset file for a list view: its display name, full path, selection flag and
 * a thumbnail supplied later. Only IsSelected and Thumbnail raise PropertyChanged, and only when
 * the new value differs, so bindings and listeners see real changes; Name and FullPath raise
 * nothing and are meant to be set once.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace DevilFruit
{
    public class AssetItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private ImageSource _thumbnail;

        public string Name { get; set; }
        public string FullPath { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }

        public ImageSource Thumbnail
        {
            get => _thumbnail;
            set
            {
                if (_thumbnail != value)
                {
                    _thumbnail = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
