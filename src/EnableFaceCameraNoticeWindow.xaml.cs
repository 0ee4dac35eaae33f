using System.Windows;

namespace DevilFruit
{
    public partial class EnableFaceCameraNoticeWindow : Window
    {
        public EnableFaceCameraNoticeWindow()
        {
            InitializeComponent();
        }

        private void OnYesClick(object? sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog, as its caller shows it;
            // a window shown with Show could not take a DialogResult.
            DialogResult = true;
            Close();
        }

        private void OnNoClick(object? sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
