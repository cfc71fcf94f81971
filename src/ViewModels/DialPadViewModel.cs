/*
 * Backs the dial pad, where the number is built key by key, the outbound line is chosen and calls
 * are started through the SIP service. The line list, route status and selection all come from the
 * service. Every RegistrationStateChanged event runs RefreshLines, which replaces the cached list
 * only when its contents differ and raises the other line properties each time. SelectedLine has
 * no field of its own: setting it calls SelectLine, and _refreshingLines blocks writes that arrive
 * while RefreshLines is raising notifications.
 */
using System.Windows.Input;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public class DialPadViewModel : ViewModelBase
{
    private readonly SipService _sipService;
    private string _phoneNumber = string.Empty;

    /// <summary>
    /// Optional hook set from outside; when it returns true, both CanExecute and the call body
    /// refuse to dial, and leaving it null means calling is never blocked.
    /// </summary>
    public Func<bool>? IsCallingBlocked { get; set; }

    public IReadOnlyList<DialLine> Lines => _lines;
    public bool ShowLines => _sipService.HasLines;

    /// True when there's at least one registered line — what makes the outbound
    /// line dropdown render instead of "No lines registered".
    public bool HasRegisteredLines => _lines.Count > 0;

    public int? SelectedLine
    {
        get => _sipService.SelectedLine;
        set
        {
            // Null values, the already selected line, and writes made during a refresh are
            // ignored, so a redraw of the bound control cannot trigger SelectLine.
            if (!_refreshingLines && value is { } n && n != _sipService.SelectedLine)
                _sipService.SelectLine(n);
        }
    }

    public string RouteStatus => _sipService.RouteStatus;

    private bool _refreshingLines;
    private IReadOnlyList<DialLine> _lines = Array.Empty<DialLine>();

    /// Lines are recomputed when registrations change.
    private void RefreshLines()
    {
        _refreshingLines = true;
        try
        {
            var next = _sipService.DialLines;
            // Rebuilding the ComboBox's items destroys any open dropdown list,
            // and an open list over an HWND-hosting video renderer stalls the
            // whole app. So only signal the view when the lines actually change
            // — registration events usually tell us nothing new.
            if (!_lines.SequenceEqual(next))
            {
                _lines = next;
                OnPropertyChanged(nameof(Lines));
                OnPropertyChanged(nameof(HasRegisteredLines));
            }
            OnPropertyChanged(nameof(ShowLines));
            OnPropertyChanged(nameof(SelectedLine));
            OnPropertyChanged(nameof(RouteStatus));
            // CallCommand's CanExecute depends on service registration state rather than on a
            // property of this class, so WPF is told to query commands again.
            CommandManager.InvalidateRequerySuggested();
        }
        finally
        {
            // Reset in finally so a throwing notification cannot leave SelectedLine ignoring user
            // choices from then on.
            _refreshingLines = false;
        }
    }

    public string PhoneNumber
    {
        get => _phoneNumber;
        set => SetField(ref _phoneNumber, value);
    }

    public ICommand DigitCommand { get; }
    public ICommand BackspaceCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand CallCommand { get; }

    private string _lastResult = "";
    public string LastResult
    {
        get => _lastResult;
        set => SetField(ref _lastResult, value);
    }

    public DialPadViewModel(SipService sipService)
    {
        _sipService = sipService;
        _sipService.RegistrationStateChanged += (_, _) => RefreshLines();
        RefreshLines();

        DigitCommand = new RelayCommand(parameter =>
        {
            if (parameter is string digit)
            {
                PhoneNumber += digit;
            }
        });

        BackspaceCommand = new RelayCommand(() =>
        {
            if (PhoneNumber.Length > 0)
            {
                // Drops the last character, so "123" becomes "12"; the length guard means an empty
                // number is left as it is.
                PhoneNumber = PhoneNumber[..^1];
            }
        });

        ClearCommand = new RelayCommand(() => PhoneNumber = string.Empty);

        CallCommand = new AsyncRelayCommand(
            async () =>
            {
                // Checked again when the call runs, because CanExecute may have been evaluated
                // before the number or the block state changed.
                if (string.IsNullOrWhiteSpace(PhoneNumber)) return;
                if (IsCallingBlocked?.Invoke() == true) return;
                await sipService.MakeCallAsync(PhoneNumber);
            },
            () => !string.IsNullOrWhiteSpace(PhoneNumber) && sipService.IsRegistered && !sipService.IsInCall && IsCallingBlocked?.Invoke() != true);
    }

    /// <summary>
    /// Replaces the whole number rather than appending to it.
    /// </summary>
    public void SetNumber(string number)
    {
        PhoneNumber = number;
    }
}
