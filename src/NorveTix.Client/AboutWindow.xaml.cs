/*
 * Shows the product version, with a build label when one is available, and opens three fixed web
 * pages in the user's default browser; the close button only closes the dialog.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace NorveTix.Client
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // DisplayVersion adds the build label when release metadata carries one, so this can
            // read, for example, "Version 1.4.2 (Build 57)".
            VersionText.Text = $"Version {AppVersion.DisplayVersion}";
        }

        private void OfficialSite_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://vpnapp.example");
        }

        private void Terms_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://vpnapp.example/terms.html");
        }

        private void Privacy_OnClick(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl("https://vpnapp.example/privacy-policy.html");
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static void OpenExternalUrl(string url)
        {
            // With UseShellExecute set to true, the shell opens the web address with the
            // registered browser, rather than trying to run the text as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
    }
}
