/*
 * Backs the settings screen. On construction it fills the audio device lists, copies stored
 * settings and license details into bindable properties, and restores any saved diagnostic-logging
 * deadline. Edits stay in memory until Save checks the retention days and the call shortcut pair,
 * applies the start-with-Windows choice, writes the audio, shortcut and general choices through
 * the settings service, and raises SettingsSaved. The diagnostic switch works apart from Save:
 * toggling it stores its deadline at once, and a dispatcher timer turns it off when that deadline
 * passes. SaveStatus is one status line shared by every command, and several commands clear it
 * after a short delay.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public class SettingsViewModel : ViewModelBase
{
    private readonly SettingsService _settingsService;
    private readonly AudioService _audioService;
    private readonly SipService _sipService;
    /// <summary>
    /// Optional. When null, the license fields stay empty, the refresh-license command does
    /// nothing, and reset skips the license wipe and only shuts the app down.
    /// </summary>
    private readonly LicenseService? _licenseService;

    // License info is read-only here.
    private string _licenseHolder = string.Empty;
    public string LicenseHolder { get => _licenseHolder; private set => SetField(ref _licenseHolder, value); }
    private string _licenseExtension = string.Empty;
    public string LicenseExtension { get => _licenseExtension; private set => SetField(ref _licenseExtension, value); }
    private string _licensePhoneNumber = string.Empty;
    public string LicensePhoneNumber { get => _licensePhoneNumber; private set => SetField(ref _licensePhoneNumber, value); }
    private string _licenseKeyMasked = string.Empty;
    public string LicenseKeyMasked { get => _licenseKeyMasked; private set => SetField(ref _licenseKeyMasked, value); }

    // SIP settings
    private string _sipServer = string.Empty;
    private int _sipPort = 5060;
    private string _sipTransport = "UDP";
    private string _sipUsername = string.Empty;
    private string _sipPassword = string.Empty;
    private string _sipDisplayName = string.Empty;
    private int _sipRegistrationExpiry = 3600;

    // Audio settings
    private int _selectedInputIndex;
    private int _selectedOutputIndex;
    private int _volume = 100;

    // Call shortcut settings
    private string _answerShortcut = CallShortcuts.DefaultAnswer;
    private string _rejectShortcut = CallShortcuts.DefaultReject;

    // The call shortcuts as last saved.
    internal CallShortcuts SavedShortcuts { get; private set; } = CallShortcuts.Defaults;
    public string AnswerShortcut { get => _answerShortcut; set => SetField(ref _answerShortcut, value); }
    public string RejectShortcut { get => _rejectShortcut; set => SetField(ref _rejectShortcut, value); }

    private bool _startWithWindows;
    public bool StartWithWindows { get => _startWithWindows; set => SetField(ref _startWithWindows, value); }

    private readonly LogService _log;

    // Diagnostic logging collects detailed SIP/audio traces for support. It auto-disables 24 hours
    // after being turned on (the deadline is persisted, so it survives a restart) — it is never
    // left running permanently.
    private readonly System.Windows.Threading.DispatcherTimer _diagnosticTimer = new();
    /// <summary>
    /// UTC deadline kept in step with the settings store; null or a time already past means
    /// diagnostic logging is off.
    /// </summary>
    private DateTime? _diagnosticUntil;

    public bool DiagnosticLogging
    {
        // Worked out from the clock on every read, so it turns false as soon as the deadline
        // passes, even before the timer tick runs.
        get => _diagnosticUntil is { } until && until > DateTime.UtcNow;
        set
        {
            // The early return keeps a second "on" from pushing the 24-hour window further out.
            if (value == DiagnosticLogging) return;
            DateTime? until = value ? DateTime.UtcNow.AddHours(24) : null;
            // Stored before it is applied so the deadline survives a restart; turning logging off
            // stores null.
            _settingsService.UpdateChoices(user => user.General.DiagnosticUntilUtc = until);
            ApplyDiagnosticDeadline(until);
        }
    }

    private void ApplyDiagnosticDeadline(DateTime? until)
    {
        // Stopping first means an earlier deadline can never fire after a new one has been
        // applied.
        _diagnosticTimer.Stop();
        _diagnosticUntil = until;
        _log.SetDiagnosticDeadline(until);
        if (until is { } deadline && deadline > DateTime.UtcNow)
        {
            // The interval is the time left, at least 1 ms. For example, a deadline 90 minutes
            // ahead gives 5,400,000 ms, so the single tick lands on the deadline.
            _diagnosticTimer.Interval = TimeSpan.FromMilliseconds(
                Math.Max(1, (deadline - DateTime.UtcNow).TotalMilliseconds));
            _diagnosticTimer.Start();
        }
        // Raised every time because the getter depends on the clock, which SetField has no field
        // to compare against.
        OnPropertyChanged(nameof(DiagnosticLogging));
    }

    public ICommand ExportLogsCommand { get; }
    /// <summary>
    /// Any int can be bound here; the range of 1 to 3650 is checked only in Save.
    /// </summary>
    public int RetentionDays
    {
        get => _retentionDays;
        set => SetField(ref _retentionDays, value);
    }

    // General settings
    private bool _closeToTray = true;
    private bool _autoRegister = true;
    private int _retentionDays = 30;

    // Webhook settings
    private string _webhookUrl = string.Empty;
    private string _webhookApiKey = string.Empty;

    // CRM caller-lookup settings
    private bool _crmEnabled;
    private string _crmLookupUrl = string.Empty;

    // Recording upload settings
    private bool _recordingEnabled;
    private string _recordingUploadUrl = string.Empty;
    private string _recordingApiKey = string.Empty;

    // Save feedback
    private string _saveStatus = string.Empty;
    /// <summary>
    /// TestAudio treats SelectedOutputIndex as a position in OutputDevices and passes that device's
    /// own Index on to the audio service.
    /// </summary>
    public ObservableCollection<AudioDevice> InputDevices { get; } = new();
    public ObservableCollection<AudioDevice> OutputDevices { get; } = new();
    public ObservableCollection<string> TransportOptions { get; } = new() { "UDP", "TCP" };

    public string SipServer { get => _sipServer; set => SetField(ref _sipServer, value); }
    public int SipPort { get => _sipPort; set => SetField(ref _sipPort, value); }
    public string SipTransport { get => _sipTransport; set => SetField(ref _sipTransport, value); }
    public string SipUsername { get => _sipUsername; set => SetField(ref _sipUsername, value); }
    public string SipPassword { get => _sipPassword; set => SetField(ref _sipPassword, value); }
    public string SipDisplayName { get => _sipDisplayName; set => SetField(ref _sipDisplayName, value); }
    public int SipRegistrationExpiry { get => _sipRegistrationExpiry; set => SetField(ref _sipRegistrationExpiry, value); }

    public int SelectedInputIndex { get => _selectedInputIndex; set => SetField(ref _selectedInputIndex, value); }
    public int SelectedOutputIndex { get => _selectedOutputIndex; set => SetField(ref _selectedOutputIndex, value); }
    public int Volume { get => _volume; set => SetField(ref _volume, value); }

    public string WebhookUrl { get => _webhookUrl; set => SetField(ref _webhookUrl, value); }
    public string WebhookApiKey { get => _webhookApiKey; set => SetField(ref _webhookApiKey, value); }

    public bool CrmEnabled { get => _crmEnabled; set => SetField(ref _crmEnabled, value); }
    public string CrmLookupUrl { get => _crmLookupUrl; set => SetField(ref _crmLookupUrl, value); }

    public bool RecordingEnabled { get => _recordingEnabled; set => SetField(ref _recordingEnabled, value); }
    public string RecordingUploadUrl { get => _recordingUploadUrl; set => SetField(ref _recordingUploadUrl, value); }
    public string RecordingApiKey { get => _recordingApiKey; set => SetField(ref _recordingApiKey, value); }

    public bool CloseToTray { get => _closeToTray; set => SetField(ref _closeToTray, value); }
    public bool AutoRegister { get => _autoRegister; set => SetField(ref _autoRegister, value); }

    public string SaveStatus { get => _saveStatus; set => SetField(ref _saveStatus, value); }

    public ICommand SaveCommand { get; }
    public ICommand TestAudioCommand { get; }
    public ICommand RefreshDevicesCommand { get; }
    public ICommand ResetGarbeniaCommand { get; }
    public ICommand RefreshLicenseCommand { get; }

    /// <summary>Fired after settings are saved.</summary>
    public event EventHandler? SettingsSaved;

    public SettingsViewModel(SettingsService settingsService, AudioService audioService, SipService sipService,
        LogService log, LicenseService? licenseService = null)
    {
        _settingsService = settingsService;
        _audioService = audioService;
        _sipService = sipService;
        _licenseService = licenseService;
        _log = log;
        // The tick clears only the in-memory deadline and the log's deadline. The stored value
        // stays in the past, and the getter already reads a past value as off.
        _diagnosticTimer.Tick += (_, _) => ApplyDiagnosticDeadline(null);
        // Restores a deadline saved before a restart. A deadline already past leaves logging off
        // and starts no timer.
        ApplyDiagnosticDeadline(_settingsService.GetSettings().General.DiagnosticUntilUtc);

        ExportLogsCommand = new RelayCommand(() =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "Garbenia-support.zip",
                Filter = "Zip files (*.zip)|*.zip"
            };
            // Cancelling the dialog leaves SaveStatus unchanged.
            if (dialog.ShowDialog() != true) return;
            // Only I/O and access-denied failures become a status message; any other exception
            // from the export is not caught here.
            try
            {
                _log.ExportSupportBundle(dialog.FileName);
                SaveStatus = "Support bundle saved";
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                SaveStatus = "Could not save the support bundle. Choose another folder.";
            }
        });
        SaveCommand = new RelayCommand(Save);
        TestAudioCommand = new RelayCommand(TestAudio);
        RefreshDevicesCommand = new RelayCommand(RefreshDevices);
        ResetGarbeniaCommand = new RelayCommand(ResetGarbenia);
        RefreshLicenseCommand = new AsyncRelayCommand(async () =>
        {
            // With no license service the command returns at once, without even setting a status
            // message.
            if (_licenseService == null) return;
            SaveStatus = "Checking license...";
            var access = await _licenseService.CheckOnceAsync();
            // A non-empty message from the check replaces the fallback text, and the status is
            // cleared two seconds later.
            SaveStatus = access.Message.Length > 0 ? access.Message : "Licence refreshed";
            await System.Threading.Tasks.Task.Delay(2000);
            SaveStatus = string.Empty;
        });

        // The order is: device lists first, then all stored settings, then the license details
        // together with a second read of the SIP values.
        RefreshDevices();
        LoadSettings();
        ReloadFromLicense();
    }

    /// <summary>
    /// The license fields change only when the service returns a license; otherwise they keep their
    /// current values. The SIP fields, except the password, are always read again from settings.
    /// </summary>
    public void ReloadFromLicense()
    {
        var license = _licenseService?.GetLicense();
        if (license != null)
        {
            LicenseHolder = license.LicenseHolder ?? string.Empty;
            LicenseExtension = license.Extension ?? string.Empty;
            LicensePhoneNumber = license.PhoneNumber ?? string.Empty;
            LicenseKeyMasked = MaskKey(license.LicenseKey);
        }

        // Reload the SIP settings.
        var settings = _settingsService.GetSettings();
        SipServer = settings.Sip.Server;
        SipPort = settings.Sip.Port;
        SipTransport = settings.Sip.Transport;
        SipUsername = settings.Sip.Username;
        SipDisplayName = settings.Sip.DisplayName;
        SipRegistrationExpiry = settings.Sip.RegistrationExpiry;
    }

    /// <summary>
    /// Keys longer than eight characters keep their first and last four characters; for example, a
    /// 12-character key becomes four characters, four asterisks and four characters. Keys of eight
    /// or fewer characters are fully starred, and a null or empty key gives an empty string.
    /// </summary>
    private static string MaskKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        if (key.Length <= 8) return new string('*', key.Length);
        return key[..4] + new string('*', Math.Max(0, key.Length - 8)) + key[^4..];
    }

    private void ResetGarbenia()
    {
        var result = MessageBox.Show(
            "This will erase all Garbenia data on this device and close the app. " +
            "You will need your license key to set it up again.\n\nContinue?",
            "Reset Garbenia", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        // Any failure to unregister is ignored, so the data wipe and the shutdown still happen.
        try { _sipService.Unregister(); } catch { /* shutting down anyway */ }
        _licenseService?.ResetAll();
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Copies every stored section into the bound properties; each value that changes raises
    /// PropertyChanged through SetField.
    /// </summary>
    private void LoadSettings()
    {
        var settings = _settingsService.GetSettings();
        SipServer = settings.Sip.Server;
        SipPort = settings.Sip.Port;
        SipTransport = settings.Sip.Transport;
        SipUsername = settings.Sip.Username;
        SipPassword = settings.Sip.Password;
        SipDisplayName = settings.Sip.DisplayName;
        SipRegistrationExpiry = settings.Sip.RegistrationExpiry;

        SelectedInputIndex = settings.Audio.InputDeviceIndex;
        SelectedOutputIndex = settings.Audio.OutputDeviceIndex;
        Volume = settings.Audio.Volume;

        WebhookUrl = settings.Webhook.EndpointUrl;
        WebhookApiKey = settings.Webhook.ApiKey;

        CrmEnabled = settings.Crm.Enabled;
        CrmLookupUrl = settings.Crm.LookupUrl;

        RecordingEnabled = settings.Recording.Enabled;
        RecordingUploadUrl = settings.Recording.UploadUrl;
        RecordingApiKey = settings.Recording.ApiKey;

        RetentionDays = settings.General.RetentionDays;
        CloseToTray = settings.General.CloseToTray;
        AutoRegister = settings.General.AutoRegister;
        // Read from the current Windows startup state, not from the settings file.
        StartWithWindows = WindowsStartup.Enabled;
        AnswerShortcut = settings.General.AnswerShortcut;
        RejectShortcut = settings.General.RejectShortcut;
        // The text fields keep the stored strings even when they fail to parse; only the parsed
        // pair falls back to the defaults.
        SavedShortcuts = CallShortcuts.Parse(AnswerShortcut, RejectShortcut) ?? CallShortcuts.Defaults;
    }

    /// <summary>
    /// Clears and refills both lists from the audio service; the selected indexes are left as they
    /// are.
    /// </summary>
    public void RefreshDevices()
    {
        InputDevices.Clear();
        foreach (var device in _audioService.GetInputDevices())
            InputDevices.Add(device);

        OutputDevices.Clear();
        foreach (var device in _audioService.GetOutputDevices())
            OutputDevices.Add(device);
    }

    private void Save()
    {
        // Both checks run before anything is written. If either fails, neither the settings store
        // nor the Windows startup state is touched.
        if (RetentionDays is < 1 or > 3650)
        {
            SaveStatus = "Enter a number of days from 1 to 3650.";
            return;
        }

        // A null result means the pair was rejected, and the status text tells the user the rules.
        var parsedShortcuts = CallShortcuts.Parse(AnswerShortcut, RejectShortcut);
        if (parsedShortcuts is null)
        {
            SaveStatus = "Use two different shortcuts with Ctrl or Alt and a key other than F12.";
            return;
        }

        // Apply the start-with-Windows choice.
        WindowsStartup.SetEnabled(StartWithWindows);
        // Only the retention, audio, shortcut, tray and auto-register choices are written here.
        // The startup choice has already been applied to Windows just above.
        _settingsService.UpdateChoices(user =>
        {
            user.General.RetentionDays = RetentionDays;
            user.Audio.InputDeviceIndex = SelectedInputIndex;
            user.Audio.OutputDeviceIndex = SelectedOutputIndex;
            user.Audio.Volume = Volume;
            user.General.AnswerShortcut = AnswerShortcut;
            user.General.RejectShortcut = RejectShortcut;
            user.General.CloseToTray = CloseToTray;
            user.General.AutoRegister = AutoRegister;
        });
        // Updated only after the store write, so it always holds a pair that was both parsed and
        // saved.
        SavedShortcuts = parsedShortcuts;

        SaveStatus = "Settings saved";
        // Listeners run after the store has been updated.
        SettingsSaved?.Invoke(this, EventArgs.Empty);

        // The delay's continuation may run off the UI thread, so the status is reset through
        // RunOnUI.
        _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }

    private void TestAudio()
    {
        // A selection outside the list becomes -1; for example, position 3 with two devices listed
        // passes -1 to the audio service.
        var outputIndex = SelectedOutputIndex >= 0 && SelectedOutputIndex < OutputDevices.Count
            ? OutputDevices[SelectedOutputIndex].Index
            : -1;

        // The status shows only whether the service reported that the test started; it clears
        // after two seconds.
        if (_audioService.TestAudio(outputIndex))
            SaveStatus = "Playing test tone...";
        else
            SaveStatus = "Audio test failed";

        _ = System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ => RunOnUI(() => SaveStatus = string.Empty));
    }
}
