/*
 * Shows a dialog whose hyperlink opens in the system's default browser and whose OK button just
 * closes it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace DevilFruit;

public partial class ApiKeyErrorWindow : Window
{
    public ApiKeyErrorWindow()
    {
        InitializeComponent();
    }

    private void OnHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Handled is set first, so a link with any other host is consumed without opening
        // anything.
        e.Handled = true;

        if (e.Uri?.Host != "aistudio.google.com")
            return;

        try
        {
            Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true });
        }
        catch
        {
            // Ignore failures to open external browser.
        }
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
