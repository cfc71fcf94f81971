/*
 * Mirrors the SIP service's call legs into bindable properties and turns button presses into calls
 * on that service for mute, hold, hangup, transfer, line swap and DTMF. Each Calls.Changed event
 * runs Refresh, which reads the active and other legs and resets per-call input when the active
 * leg becomes a different object. Refresh then derives the status flags and text and turns a
 * one-second timer on or off. The timer and Refresh both rebuild the elapsed time from _displayed,
 * so Refresh must assign that field before it calls UpdateDuration.
 */
using System.Windows.Input;
using System.Windows.Threading;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public class ActiveCallViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private readonly DispatcherTimer _durationTimer;

    /// <summary>
    /// Leg the view is currently showing; Refresh compares it by reference to spot a switch to
    /// another call, and AccountLabel and UpdateDuration read it.
    /// </summary>
    private CallLeg? _displayed;

    private string _remoteParty = string.Empty;
    private string _callStatus = string.Empty;
    private string _duration = "00:00";
    private bool _isMuted;
    private bool _isOnHold;
    private bool _showTransferPanel;
    private bool _isInAttendedTransfer;
    private bool _hasHeldCall;
    private string _heldPartyInfo = string.Empty;
    private string _transferNumber = string.Empty;
    private string _dtmfInput = string.Empty;
    private bool _showDtmfPad;

    /// <summary>Name of the account handling this call — "" if unknown.</summary>
    public string AccountLabel => (_displayed as SipCallLeg)?.Account.Label ?? "";

    public string RemoteParty
    {
        get => _remoteParty;
        set => SetField(ref _remoteParty, value);
    }

    public string CallStatus
    {
        get => _callStatus;
        set => SetField(ref _callStatus, value);
    }

    public string Duration
    {
        get => _duration;
        set => SetField(ref _duration, value);
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => SetField(ref _isMuted, value);
    }

    public bool IsOnHold
    {
        get => _isOnHold;
        set => SetField(ref _isOnHold, value);
    }

    public bool ShowTransferPanel
    {
        get => _showTransferPanel;
        set => SetField(ref _showTransferPanel, value);
    }

    public bool IsInAttendedTransfer
    {
        get => _isInAttendedTransfer;
        set => SetField(ref _isInAttendedTransfer, value);
    }

    // Second line
    public bool HasHeldCall
    {
        get => _hasHeldCall;
        set => SetField(ref _hasHeldCall, value);
    }

    public string HeldPartyInfo
    {
        get => _heldPartyInfo;
        set => SetField(ref _heldPartyInfo, value);
    }

    public string TransferNumber
    {
        get => _transferNumber;
        set => SetField(ref _transferNumber, value);
    }

    public string DtmfInput
    {
        get => _dtmfInput;
        set => SetField(ref _dtmfInput, value);
    }

    public bool ShowDtmfPad
    {
        get => _showDtmfPad;
        set => SetField(ref _showDtmfPad, value);
    }


    public ICommand MuteCommand { get; }
    public ICommand HoldCommand { get; }
    public ICommand HangupCommand { get; }
    public ICommand ToggleTransferPanelCommand { get; }
    public ICommand BlindTransferCommand { get; }
    public ICommand AttendedTransferCallCommand { get; }
    public ICommand CompleteTransferCommand { get; }
    public ICommand CancelTransferCommand { get; }
    public ICommand SwapCallsCommand { get; }
    public ICommand DtmfCommand { get; }
    public ICommand ToggleDtmfPadCommand { get; }

    public ActiveCallViewModel(SipService sipService)
    {
        _sipService = sipService;

        // Ticks on the dispatcher thread; Refresh enables it only while the active leg has a
        // ConnectedAt time.
        _durationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _durationTimer.Tick += (_, _) =>
        {
            try
            {
                UpdateDuration();
            }
            catch (Exception ex)
            {
                // Timer tick on dispatcher thread — swallow exceptions to prevent app crash.
                new LogService().Error("Call duration timer: " + ex.GetType().Name);
            }
        };

        MuteCommand = new RelayCommand(sipService.Calls.ToggleMute);
        HoldCommand = new RelayCommand(sipService.Calls.ToggleHold);
        HangupCommand = new RelayCommand(sipService.Hangup);
        ToggleTransferPanelCommand = new RelayCommand(() => ShowTransferPanel = !ShowTransferPanel);

        // Both transfer commands need a typed target and a collection that can take a second leg;
        // blind and attended differ only in the service method they call.
        BlindTransferCommand = new AsyncRelayCommand(
            () => sipService.BlindTransferAsync(TransferNumber),
            () => sipService.Calls.CanAddSecond && !string.IsNullOrWhiteSpace(TransferNumber));

        AttendedTransferCallCommand = new AsyncRelayCommand(
            () => sipService.StartAttendedTransferAsync(TransferNumber),
            () => sipService.Calls.CanAddSecond && !string.IsNullOrWhiteSpace(TransferNumber));

        CompleteTransferCommand = new AsyncRelayCommand(sipService.CompleteAttendedTransferAsync);
        CancelTransferCommand = new RelayCommand(sipService.CancelConsultation);

        SwapCallsCommand = new RelayCommand(sipService.Calls.Swap);

        // Appends the key to the visible DTMF string, then maps it to a tone code: "*" gives 10,
        // "#" gives 11, "7" gives 7, and any text that does not parse as a byte gives 0.
        DtmfCommand = new AsyncRelayCommand(async parameter =>
        {
            if (parameter is not string digit) return;
            DtmfInput += digit;

            byte tone = digit switch
            {
                "*" => 10,
                "#" => 11,
                _ => byte.TryParse(digit, out var t) ? t : (byte)0,
            };
            await sipService.SendDtmfAsync(tone);
        });

        ToggleDtmfPadCommand = new RelayCommand(() => ShowDtmfPad = !ShowDtmfPad);

        sipService.Calls.Changed += Refresh;
    }

    private void Refresh()
    {
        var calls = _sipService.Calls;
        var active = calls.Active;

        // A different leg object (a new call, a swap, or no call) clears the typed transfer number
        // and DTMF digits and closes the keypad. The transfer panel is set to match
        // calls.Consulting, and AccountLabel has no setter, so its change is raised by hand.
        if (!ReferenceEquals(active, _displayed))
        {
            TransferNumber = DtmfInput = "";
            ShowDtmfPad = false;
            ShowTransferPanel = calls.Consulting;
            _displayed = active;
            OnPropertyChanged(nameof(AccountLabel));
        }

        // Attended-transfer mode needs a consultation whose active leg is connected; the held-call
        // banner is the non-consulting case where the other leg is on local hold and the active
        // one is connected.
        IsInAttendedTransfer = calls.Consulting && active?.State == LegState.Connected;
        HasHeldCall = !calls.Consulting && calls.Other?.Held == true && active?.State == LegState.Connected;
        HeldPartyInfo = calls.Other?.Party ?? "";

        RemoteParty = active?.Party ?? "";
        IsMuted = active?.Muted ?? false;
        // Local or remote hold both count, so a connected leg held from either side shows "On
        // hold"; this is assigned before the status switch reads it.
        IsOnHold = active?.Held == true || (active?.RemoteHeld ?? false);

        CallStatus = active?.State switch
        {
            LegState.Calling => "Calling…",
            LegState.Ringing => "Ringing",
            LegState.Answering => "Answering…",
            LegState.Connected => IsOnHold ? "On hold" : "Connected",
            _ => "",
        };

        // Updating here shows the new time at once instead of one tick later; by this point
        // _displayed and active are the same leg.
        UpdateDuration();
        _durationTimer.IsEnabled = active?.ConnectedAt != null;
    }

    private void UpdateDuration()
    {
        // ConnectedAt is subtracted from DateTime.UtcNow, so it is treated as UTC; a call
        // connected 65 seconds ago shows "00:01:05", and a leg with no connect time shows the
        // shorter "00:00".
        Duration = _displayed?.ConnectedAt is { } connected
            ? (DateTime.UtcNow - connected).ToString(@"hh\:mm\:ss")
            : "00:00";
    }

    /// <summary>
    /// The message stays only until the next Refresh, which rewrites CallStatus from the leg state.
    /// </summary>
    public void ShowError(string message)
    {
        CallStatus = message;
    }
}
