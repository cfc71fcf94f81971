/*
 * Acts as the hub of the phone window. It builds the child view models, switches `CurrentView`
 * between them, and mirrors the SIP call list into the state for the incoming and waiting call
 * prompts. It also applies license access and reports presence changes through webhooks.
 * `SipService` events (`RegistrationStateChanged`, `Calls.Changed`, `Notice`) flow into the
 * bindable properties, while the commands call back into `SipService`, `SettingsService` and
 * `WebhookService`. After construction, `InitializeOnStartup` has to be called to apply the stored
 * Do Not Disturb flag, register and start the heartbeat.
 */
using Garbenia.Models;
using Garbenia.Services;
using System.Windows.Input;
using System.Diagnostics;

namespace Garbenia.ViewModels;

public class MainViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private readonly WebhookService _webhookService;
    private readonly SettingsService _settingsService;
    private readonly LicenseService? _licenseService;
    /// <summary>
    /// Stays null until the last step of the constructor sets it to `DialPadVM`.
    /// </summary>
    private ViewModelBase _currentView;
    private UserPresenceStatus _userStatus;
    private bool _isInCall;
    private bool _showIncomingCall;
    private bool _showCallWaiting;
    private bool _isDoNotDisturb;
    private bool _isBlocked;
    private string _registrationStatus = "Not registered";
    private string _statusText = "Available";
    private string _blockedMessage = string.Empty;
    private string _licenseHolder = string.Empty;
    private string _licensePhoneNumber = string.Empty;
    private string _licenseExtension = string.Empty;
    private string _licenseDisplayName = string.Empty;
    private string _incomingCallerName = string.Empty;
    private string _incomingCallerNumber = string.Empty;
    private string _waitingCallerName = string.Empty;
    private string _waitingCallerNumber = string.Empty;

    public ViewModelBase CurrentView
    {
        get => _currentView;
        set => SetField(ref _currentView, value);
    }

    /// <summary>
    /// Assigned only in `RefreshCalls`; each holds a leg only while that leg is in the `Incoming`
    /// state. The answer and reject commands read these fields when they run, so they act on
    /// whatever is ringing at that moment.
    /// </summary>
    private CallLeg? _incoming, _waiting;

    public string RegistrationStatus
    {
        get => _registrationStatus;
        set => SetField(ref _registrationStatus, value);
    }

    /// <summary>
    /// There is no backing field, so the registration handler in the constructor raises this change
    /// by hand.
    /// </summary>
    public string RegistrationDetails => _sipService.RegistrationDetails;

    public UserPresenceStatus UserStatus
    {
        get => _userStatus;
        // Each set also rewrites `StatusText`. Setting this property sends no webhook;
        // `SetUserStatus` does that.
        set
        {
            SetField(ref _userStatus, value);
            StatusText = value.ToDisplayString();
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public bool IsInCall
    {
        get => _isInCall;
        set => SetField(ref _isInCall, value);
    }

    public bool ShowIncomingCall
    {
        get => _showIncomingCall;
        set => SetField(ref _showIncomingCall, value);
    }

    public bool ShowCallWaiting
    {
        get => _showCallWaiting;
        set => SetField(ref _showCallWaiting, value);
    }

    public bool IsDoNotDisturb
    {
        get => _isDoNotDisturb;
        set => SetField(ref _isDoNotDisturb, value);
    }

    public bool IsBlocked
    {
        get => _isBlocked;
        set => SetField(ref _isBlocked, value);
    }

    /// <summary>Full lockout overlay, shown while blocked and not in a call.</summary>
    public bool ShowLicenseOverlay => IsBlocked && !IsInCall;

    /// <summary>Banner shown when there is a license message but the overlay
    /// is not showing, for example during a call.</summary>
    public bool ShowLicenseBanner => BlockedMessage.Length > 0 && !ShowLicenseOverlay;

    /// <summary>
    /// `ShowLicenseOverlay` and `ShowLicenseBanner` are computed and their inputs do not notify
    /// them, so they are raised here. Example: `Allowed` false with a message and no call gives
    /// overlay true, banner false; the same access during a call gives overlay false, banner true.
    /// </summary>
    internal void ApplyAccess(LicenseAccess access)
    {
        IsBlocked = !access.Allowed;
        BlockedMessage = access.Message;
        _sipService.SetBlocked(IsBlocked);
        OnPropertyChanged(nameof(ShowLicenseOverlay));
        OnPropertyChanged(nameof(ShowLicenseBanner));
    }

    public string BlockedMessage
    {
        get => _blockedMessage;
        set => SetField(ref _blockedMessage, value);
    }

    public string LicenseHolder
    {
        get => _licenseHolder;
        set => SetField(ref _licenseHolder, value);
    }

    public string LicensePhoneNumber
    {
        get => _licensePhoneNumber;
        set => SetField(ref _licensePhoneNumber, value);
    }

    public string LicenseExtension
    {
        get => _licenseExtension;
        set => SetField(ref _licenseExtension, value);
    }

    public string LicenseDisplayName
    {
        get => _licenseDisplayName;
        set => SetField(ref _licenseDisplayName, value);
    }

    /// <summary>
    /// Gives the account label only when the leg is a `SipCallLeg`; other leg types and null give
    /// an empty string. `RefreshCalls` raises the change.
    /// </summary>
    public string IncomingAccount => (_incoming as SipCallLeg)?.Account.Label ?? "";

    public string WaitingAccount => (_waiting as SipCallLeg)?.Account.Label ?? "";

    public string IncomingCallerName
    {
        get => _incomingCallerName;
        set => SetField(ref _incomingCallerName, value);
    }

    public string IncomingCallerNumber
    {
        get => _incomingCallerNumber;
        set => SetField(ref _incomingCallerNumber, value);
    }

    public string WaitingCallerName
    {
        get => _waitingCallerName;
        set => SetField(ref _waitingCallerName, value);
    }

    public string WaitingCallerNumber
    {
        get => _waitingCallerNumber;
        set => SetField(ref _waitingCallerNumber, value);
    }

    public UpdateViewModel? Updates { get; internal set; }

    public DialPadViewModel DialPadVM { get; }
    public ActiveCallViewModel ActiveCallVM { get; }
    public CallHistoryViewModel CallHistoryVM { get; }
    public SettingsViewModel SettingsVM { get; }
    public SpeedDialViewModel SpeedDialVM { get; }

    public ICommand ShowDialPadCommand { get; }
    public ICommand ShowCallHistoryCommand { get; }
    public ICommand ShowSettingsCommand { get; }
    public ICommand ShowSpeedDialCommand { get; }
    public ICommand AnswerIncomingCommand { get; }
    public ICommand RejectIncomingCommand { get; }
    public ICommand SetStatusCommand { get; }
    public ICommand RegisterCommand { get; }
    public ICommand UnregisterCommand { get; }
    public ICommand ToggleDndCommand { get; }
    public ICommand AnswerWaitingCommand { get; }
    public ICommand RejectWaitingCommand { get; }
    public ICommand ResetGarbeniaCommand { get; }

    public MainViewModel(
        SipService sipService,
        AudioService audioService,
        WebhookService webhookService,
        CallHistoryService callHistoryService,
        SettingsService settingsService,
        LogService logService,
        LicenseService? licenseService = null)
    {
        _sipService = sipService;
        _webhookService = webhookService;
        _settingsService = settingsService;
        _licenseService = licenseService;

        // Passed as a lambda so the dial pad reads `IsBlocked` at the time of dialling, not when
        // it was built.
        DialPadVM = new DialPadViewModel(sipService) { IsCallingBlocked = () => IsBlocked };
        ActiveCallVM = new ActiveCallViewModel(sipService);
        CallHistoryVM = new CallHistoryViewModel(callHistoryService);
        SettingsVM = new SettingsViewModel(settingsService, audioService, sipService, logService, licenseService);
        SpeedDialVM = new SpeedDialViewModel(settingsService);

        // Has to run after `SettingsVM` exists, because `ReloadFromLicense` calls into it.
        ReloadFromLicense();

        // Any answer other than Yes leaves everything untouched. With no license service, only
        // unregistering and shutdown take place.
        ResetGarbeniaCommand = new RelayCommand(() =>
        {
            if (System.Windows.MessageBox.Show("This will erase all Garbenia data on this device and close the app. You will need your license key to set it up again.\n\nContinue?",
                "Reset Garbenia", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                return;
            _sipService.Unregister();
            _licenseService?.ResetAll();
            System.Windows.Application.Current.Shutdown();
        });

        ShowDialPadCommand = new RelayCommand(() => CurrentView = DialPadVM);
        // The view switches before the await, so the history view appears while its calls are
        // still loading.
        ShowCallHistoryCommand = new AsyncRelayCommand(async () =>
        {
            CurrentView = CallHistoryVM;
            await CallHistoryVM.LoadCallsAsync();
        });
        ShowSettingsCommand = new RelayCommand(() => CurrentView = SettingsVM);
        ShowSpeedDialCommand = new RelayCommand(() => CurrentView = SpeedDialVM);

        AnswerIncomingCommand = new AsyncRelayCommand(() => AnswerAsync(_incoming));
        RejectIncomingCommand = new RelayCommand(() => _sipService.Reject(_incoming));
        // Accepts only a string parameter that `Enum.TryParse` can read as a `UserPresenceStatus`;
        // any other value is silently ignored.
        SetStatusCommand = new RelayCommand(p =>
        {
            if (p is string s && Enum.TryParse<UserPresenceStatus>(s, out var status))
                SetUserStatus(status);
        });
        // Flips the flag, mirrors it into `SipService`, persists it, then reports it. Turning DND
        // off sends the current presence string instead of `"do_not_disturb"`.
        ToggleDndCommand = new RelayCommand(() =>
        {
            IsDoNotDisturb = !IsDoNotDisturb;
            _sipService.IsDoNotDisturb = IsDoNotDisturb;
            _settingsService.UpdateChoices(u => u.General.DoNotDisturb = IsDoNotDisturb);
            _webhookService.FireStatusChange(IsDoNotDisturb ? "do_not_disturb" : _userStatus.ToWebhookString(), null, null, null, null, _settingsService.GetSettings().Sip.Username);
        });
        AnswerWaitingCommand = new AsyncRelayCommand(() => AnswerAsync(_waiting));
        RejectWaitingCommand = new RelayCommand(() => _sipService.Reject(_waiting));
        // The can-execute check stops registration while the license blocks access.
        RegisterCommand = new RelayCommand(() => _sipService.Register(), () => !IsBlocked);
        UnregisterCommand = new RelayCommand(() => _sipService.Unregister());

        _sipService.RegistrationStateChanged += (_, status) =>
        {
            RegistrationStatus = status;
            OnPropertyChanged(nameof(RegistrationDetails));
        };

        // Each change to the SIP call list recomputes all call-related state in `RefreshCalls`.
        _sipService.Calls.Changed += RefreshCalls;

        _sipService.Notice += msg =>
        {
            // While in a call, notices show on the active call view; otherwise on the dial pad.
            if (_sipService.IsInCall) ActiveCallVM.ShowError(msg);
            else DialPadVM.LastResult = msg;
        };

        // Both dial requests go through `RunOnUI` before they touch the dial pad and
        // `CurrentView`.
        CallHistoryVM.DialRequested += (_, number) => RunOnUI(() =>
        {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });

        SpeedDialVM.DialRequested += (_, number) => RunOnUI(() =>
        {
            DialPadVM.SetNumber(number);
            CurrentView = DialPadVM;
        });

        CurrentView = DialPadVM;
    }

    /// <summary>
    /// `IsDoNotDisturb` is copied into `SipService` before `Register` is called. Without
    /// `AutoRegister`, only the accounts are refreshed. The heartbeat starts in either case.
    /// </summary>
    public void InitializeOnStartup()
    {
        var settings = _settingsService.GetSettings();
        IsDoNotDisturb = settings.General.DoNotDisturb;
        _sipService.IsDoNotDisturb = IsDoNotDisturb;

        if (settings.General.AutoRegister)
            _sipService.Register();
        else
            _sipService.RefreshAccounts();

        _webhookService.StartHeartbeat();
    }

    /// <summary>
    /// Example: when `Active` is `Incoming` and `Other` is null, only the incoming prompt shows and
    /// `IsInCall` is false. When `Active` is connected and `Other` is `Incoming`, `IsInCall` is
    /// true and the call-waiting prompt shows.
    /// </summary>
    private void RefreshCalls()
    {
        var calls = _sipService.Calls;
        // Captured before the update so the call-end check below can detect a call that has just
        // finished.
        bool wasInCall = IsInCall;
        _incoming = calls.Active?.State == LegState.Incoming ? calls.Active : null;
        _waiting = calls.Other?.State == LegState.Incoming ? calls.Other : null;
        IncomingCallerName = _incoming?.Name ?? "";
        IncomingCallerNumber = _incoming?.Number ?? "";
        WaitingCallerName = _waiting?.Name ?? "";
        WaitingCallerNumber = _waiting?.Number ?? "";
        OnPropertyChanged(nameof(IncomingAccount));
        OnPropertyChanged(nameof(WaitingAccount));
        ShowIncomingCall = _incoming is not null;
        ShowCallWaiting = _waiting is not null;
        // Counts as a call only when an active leg exists and it is not still ringing.
        IsInCall = calls.Active is not null && _incoming is null;
        // The overlay depends on `IsInCall`, so both license properties are raised again; a
        // blocked user sees the banner during a call and the overlay after it.
        OnPropertyChanged(nameof(ShowLicenseOverlay));
        OnPropertyChanged(nameof(ShowLicenseBanner));

        // Moves to the active call view when a call is up. When the call ends, only that view
        // falls back to the dial pad; history, settings and speed dial stay open.
        if (IsInCall)
        {
            DialPadVM.LastResult = "";
            CurrentView = ActiveCallVM;
        }
        else if (CurrentView == ActiveCallVM)
        {
            CurrentView = DialPadVM;
        }

        // After a call ends, presence is reported again, but only while registered and not
        // `Offline`.
        if (wasInCall && calls.Active is null && _sipService.IsRegistered && UserStatus != UserPresenceStatus.Offline)
            _webhookService.FireStatusChange(IsDoNotDisturb ? "do_not_disturb" : UserStatus.ToWebhookString(), null, null, null, null, _settingsService.GetSettings().Sip.Username);
    }

    /// <summary>
    /// A null leg means nothing is ringing, so the call does nothing. The number is read before
    /// answering and then handed to the CRM lookup.
    /// </summary>
    private Task AnswerAsync(CallLeg? caller)
    {
        if (caller is null) return Task.CompletedTask;
        return AnswerFromAsync(caller, caller.Number);

        async Task AnswerFromAsync(CallLeg caller, string number)
        {
            // The CRM page opens only after a successful answer, with CRM enabled and
            // `CrmLookup.Build` returning a URI.
            if (!await _sipService.AnswerAsync(caller)) return;

            var crm = _settingsService.GetSettings().Crm;
            if (!crm.Enabled) return;

            var uri = CrmLookup.Build(crm.LookupUrl, number);
            if (uri is null) return;

            // `UseShellExecute` must be true for `Process.Start` to open a URL in the default
            // handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// `StatusText` shows the chosen status, but while DND is on the webhook reports
    /// `"do_not_disturb"` instead.
    /// </summary>
    public void SetUserStatus(UserPresenceStatus status)
    {
        UserStatus = status;
        _webhookService.FireStatusChange(IsDoNotDisturb ? "do_not_disturb" : status.ToWebhookString(), null, null, null, null, _settingsService.GetSettings().Sip.Username);
    }

    /// <summary>Loads the license holder details and the SIP display name,
    /// then refreshes the settings view.</summary>
    public void ReloadFromLicense()
    {
        // Without a license service or license, the holder, phone and extension keep their earlier
        // values; the display name always comes from the SIP settings.
        var license = _licenseService?.GetLicense();
        if (license is not null)
        {
            LicenseHolder = license.LicenseHolder ?? string.Empty;
            LicensePhoneNumber = license.PhoneNumber ?? string.Empty;
            LicenseExtension = license.Extension ?? string.Empty;
        }
        var sip = _settingsService.GetSettings().Sip;
        LicenseDisplayName = sip.DisplayName ?? string.Empty;
        SettingsVM.ReloadFromLicense();
    }
}
