/*
 * Shows a confirmation dialog whose title, message and button captions are supplied by the caller.
 * Cancel sets DialogResult to false and confirm sets it to true.
 */
using System.Windows;

namespace NorveTix.Client;

public partial class UpgradePromptWindow : Window
{
    public UpgradePromptWindow(string title, string message, string cancelText, string confirmText)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        CancelButton.Content = cancelText;
        ConfirmButton.Content = confirmText;
    }

    private void CancelButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = false;
    private void ConfirmButton_OnClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
