/*
 * Runs a background update check and offers the release it finds to the UI. RunAsync checks at
 * once and then once a day until the stop token fires. Each check clears the offer when updates
 * are disabled, and otherwise stores whatever release the channel returns. InstallAsync downloads
 * through the channel and closes the app on success. The _installing flag is shared by both paths:
 * checks are skipped while an install runs, and both commands are disabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Garbenia.Services;

namespace Garbenia.ViewModels;

public sealed class UpdateViewModel : ViewModelBase
{
    private readonly UpdateChannel _channel;
    private readonly Version _current;
    private readonly Func<bool> _callInProgress;
    private readonly Func<bool> _enabled;
    private readonly LogService _log;
    private readonly Action _closeApp;
    private readonly CancellationToken _stop;

    private UpdateRelease? _offer;
    private string _message = "";
    private bool _installing;

    public string Message
    {
        get => _message;
        private set => SetField(ref _message, value);
    }

    /// <summary>
    /// Stays hidden during a call even while an offer is pending. CallStateChanged must be called
    /// when the call state changes, because the delegate cannot raise a change notification itself.
    /// </summary>
    public bool Visible => _offer != null && !_callInProgress();

    public ICommand InstallCommand { get; }
    public ICommand LaterCommand { get; }

    internal UpdateViewModel(UpdateChannel channel, Version current,
        Func<bool> callInProgress, Func<bool> enabled, LogService log,
        Action closeApp, CancellationToken stop)
    {
        _channel = channel;
        _current = current;
        _callInProgress = callInProgress;
        _enabled = enabled;
        _log = log;
        _closeApp = closeApp;
        _stop = stop;
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => Visible && !_installing);
        LaterCommand = new RelayCommand(() => SetOffer(null), () => !_installing);
    }

    internal void CallStateChanged() => OnPropertyChanged(nameof(Visible));

    internal async Task RunAsync()
    {
        // The first check runs before the first wait, so an update can be offered right after
        // startup.
        using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
        try
        {
            while (true)
            {
                await CheckAsync();
                // Cancelling the stop token makes this wait throw; the catch below swallows that
                // only when stop was actually requested.
                if (!await timer.WaitForNextTickAsync(_stop)) return;
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    internal async Task CheckAsync()
    {
        // Skips checking while an install runs, so the offer being installed is not replaced.
        if (_installing) return;
        try
        {
            if (!_enabled())
            {
                SetOffer(null);
                return;
            }
            _channel.CleanOldDownloads();
            var release = await _channel.CheckAsync(_current, _stop);
            // The flags are read again after the await, because an install may have started or
            // updates may have been disabled while the check ran.
            if (!_installing && !_stop.IsCancellationRequested)
                SetOffer(_enabled() ? release : null);
        }
        catch (Exception e) when (!_stop.IsCancellationRequested)
        {
            // Only the exception type name is logged. Once stop has been requested, exceptions are
            // no longer caught here.
            _log.Warn("Update check failed: " + e.GetType().Name);
        }
    }

    private void SetOffer(UpdateRelease? release)
    {
        _offer = release;
        Message = release == null ? "" : $"Garbenia {release.Version} is available. {release.Notes}";
        // Adds a warning when the running version is below the minimum version the release
        // supports.
        if (release != null && UpdateChannel.ParseVersion(release.MinimumSupported) > _current)
            Message += " Your installed version is no longer supported.";
        OnPropertyChanged(nameof(Visible));
    }

    internal async Task InstallAsync()
    {
        // Repeats the command's checks for callers that use this method directly, and also refuses
        // to start during a call.
        if (_offer == null || _installing || _callInProgress()) return;
        try
        {
            if (!_enabled())
            {
                SetOffer(null);
                return;
            }
            // Reset in the finally block on every exit path.
            _installing = true;
            Message = "Downloading and checking the installer…";
            // The predicate lets the channel check stop, enablement and call state again while it
            // installs. A false result keeps the offer only if updates are still enabled.
            if (await _channel.InstallAsync(_offer, () => !_stop.IsCancellationRequested && _enabled() && !_callInProgress(), _stop))
                _closeApp();
            else
                SetOffer(_enabled() ? _offer : null);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (UpdateVerificationException e)
        {
            _log.Warn("Update refused: " + e.Message);
            // The verification message is shown to the user as is; any other failure logs just the
            // type name and shows general text.
            Message = e.Message + " The installer was not opened.";
        }
        catch (Exception e)
        {
            _log.Warn("Update failed: " + e.GetType().Name);
            Message = "Garbenia could not complete the update. Try again later.";
        }
        finally { _installing = false; }
    }
}
