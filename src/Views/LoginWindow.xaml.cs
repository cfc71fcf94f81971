/*
 * Sign-in dialog for a device that already holds a license. It shows the stored holder and
 * extension, sends the password to LicenseService.LoginAsync, and closes with DialogResult true on
 * "ok". A revoked license or the reset link wipes local data through ResetAll and closes with
 * DialogResult false and ResetRequested set, so the caller can tell a reset from a plain cancel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Garbenia.Services;

namespace Garbenia.Views;

public partial class LoginWindow : Window
{
    private readonly LicenseService _license;
    public bool LoggedIn { get; private set; }
    public bool ResetRequested { get; private set; }

    public LoginWindow(LicenseService license)
    {
        InitializeComponent();
        _license = license;

        var lic = _license.GetLicense();
        if (lic != null)
        {
            // A blank holder shows a generic label, and the phone number is added after a bullet
            // only when it is present.
            HolderText.Text = string.IsNullOrWhiteSpace(lic.LicenseHolder) ? "Licensed device" : lic.LicenseHolder;
            ExtensionText.Text = string.IsNullOrWhiteSpace(lic.PhoneNumber)
                ? lic.Extension
                : lic.Extension + " • " + lic.PhoneNumber;
        }

        // Before any sign-in attempt, the status line shows the service's current access message.
        StatusText.Text = _license.Access.Message;

        Loaded += (_, _) => PasswordBox.Focus();
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e) => await DoLoginAsync();

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            await DoLoginAsync();
        }
    }

    private async Task DoLoginAsync()
    {
        // The button also serves as a busy flag: it is disabled during a request, so pressing
        // Enter in the meantime does nothing.
        if (!LoginButton.IsEnabled)
        {
            return;
        }

        var password = PasswordBox.Password;
        // Only an empty password is rejected; a whitespace password is sent as typed.
        if (string.IsNullOrEmpty(password))
        {
            StatusText.Text = "Enter your password.";
            return;
        }

        LoginButton.IsEnabled = false;
        StatusText.Text = "Signing in...";
        try
        {
            var result = await _license.LoginAsync(password);
            if (result.Status == "ok")
            {
                LoggedIn = true;
                DialogResult = true;
                Close();
                return;
            }

            // Suspended and expired show the service's Access.Message instead of result.Message,
            // while blocked and unknown statuses use a non-empty server message when there is one.
            StatusText.Text = result.Status switch
            {
                "invalid" => "Incorrect password.",
                "suspended" or "expired" => _license.Access.Message,
                "blocked" => string.IsNullOrEmpty(result.Message) ? "License blocked. Contact support." : result.Message,
                "revoked" => "License revoked. Resetting...",
                _ => string.IsNullOrEmpty(result.Message) ? "Sign-in failed." : result.Message
            };

            // A revoked license wipes local data at once, without the confirmation that the reset
            // link asks for.
            if (result.Status == "revoked")
            {
                _license.ResetAll();
                ResetRequested = true;
                DialogResult = false;
                Close();
            }
        }
        catch (Exception ex)
        {
            // Any exception is reported under the network-error prefix, and finally re-enables the
            // button in every case.
            StatusText.Text = "Network error: " + ex.Message;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void ResetLink_Click(object sender, RoutedEventArgs e)
    {
        var confirm = MessageBox.Show("This will erase all Garbenia data on this device. You will need your license key again.\n\nContinue?",
            "Reset Garbenia", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm == MessageBoxResult.Yes)
        {
            _license.ResetAll();
            ResetRequested = true;
            DialogResult = false;
            Close();
        }
    }
}
