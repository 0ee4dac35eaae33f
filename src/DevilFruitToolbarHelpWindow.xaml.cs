/*
 * WPF window code-behind where the close button closes the window and a left-button press on the
 * header drags it. DragMove is only called while the button is pressed, because WPF throws if it
 * is called otherwise.
 */
using System.Windows;

namespace DevilFruit
{
    /// <summary>
    /// Interaction logic for DevilFruitToolbarHelpWindow.xaml
    /// </summary>
    public partial class DevilFruitToolbarHelpWindow : Window
    {
        public DevilFruitToolbarHelpWindow()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnHeaderMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
    }
}
