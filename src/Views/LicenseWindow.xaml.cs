/*
 * Dialog that activates a license from a key and a password. ActivateButton_Click sends both to
 * LicenseService.ProvisionAsync, and on an "active" status it sets Provisioned and closes with
 * DialogResult true. Any other status, or an exception, keeps the window open and shows a message.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using Garbenia.Models;
using Garbenia.Services;

namespace Garbenia.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _license;
    public bool Provisioned { get; private set; }

    public LicenseWindow(LicenseService license)
    {
        InitializeComponent();
        _license = license;
        Loaded += (_, _) => LicenseBox.Focus();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The key is trimmed but the password is taken exactly as typed, and each must hold more
        // than whitespace.
        var key = LicenseBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(key)) { StatusText.Text = "Please enter your license key."; return; }
        if (string.IsNullOrWhiteSpace(password)) { StatusText.Text = "Please enter your password."; return; }

        // The button stays disabled while the request runs, so a second click cannot start another
        // provisioning call; finally re-enables it whatever the outcome.
        ActivateButton.IsEnabled = false;
        StatusText.Text = "Contacting settings.garbenia.example...";
        try
        {
            var result = await _license.ProvisionAsync(key, password);
            if (result.Status == "active")
            {
                Provisioned = true;
                DialogResult = true;
                Close();
            }
            else
            {
                // For blocked and unknown statuses the server's message is used when it is
                // non-empty, while invalid and revoked always get fixed text.
                StatusText.Text = result.Status == "invalid"
                    ? "Invalid license key or password."
                    : result.Status == "blocked"
                        ? (string.IsNullOrEmpty(result.Message) ? "This license is blocked. Contact your administrator." : result.Message)
                        : result.Status == "revoked"
                            ? "This license has been revoked."
                            : (string.IsNullOrEmpty(result.Message) ? "Activation failed." : result.Message);
            }
        }
        catch (Exception ex)
        {
            // Any exception, not only a network failure, is shown with this prefix.
            StatusText.Text = "Network error: " + ex.Message;
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Opens the link with the shell's default handler; any failure is ignored, and the event
        // is marked handled either way.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        e.Handled = true;
    }
}
