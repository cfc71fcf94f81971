/*
 * Runs the WPF application's whole lifetime: it loads settings, migrates the call history
 * database, gates startup behind licence provisioning and sign-in, then builds the services, view
 * models and main window. A background task prunes old history and processes recordings once a
 * minute until shutdown cancels it. Licence events from the periodic check and from power resume
 * are marshalled onto the UI thread. When access turns Revoked or Expired, the app waits until no
 * call is active, then resets and shuts down. ShutdownCleanup can be reached from Exit, from
 * ProcessExit or from a licence reset, and the _disposed flag stops the teardown from repeating.
 */
using Garbenia.Models;
using Garbenia.Services;
using Garbenia.ViewModels;
using Garbenia.Views;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Garbenia.Data;
using Microsoft.EntityFrameworkCore;

namespace Garbenia;

public partial class App : Application
{
    private readonly LogService _logService = new();
    /// <summary>
    /// Cancelled by ShutdownCleanup; its token is shared by the maintenance loop, the update view
    /// model and the post-resume licence check.
    /// </summary>
    private readonly CancellationTokenSource _maintenanceStop = new();
    private SipService? _sipService;
    private WebhookService? _webhookService;
    private LicenseService? _licenseService;
    private SettingsService _settingsService = null!;
    private MainWindow? _mainWindow;
    private Task? _maintenance;
    /// <summary>
    /// Set when teardown begins; dispatcher callbacks that were queued earlier test it so they do
    /// nothing afterwards.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Marks a pending licence reset. While it is set, later status changes and resume checks are
    /// ignored, and it is cleared just before the reset so the reset runs once.
    /// </summary>
    private bool _revoked;

    public App()
    {
        _logService.Log("Garbenia starting");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownCleanup();
        DispatcherUnhandledException += (_, args) =>
        {
            _logService.Error("UNHANDLED UI: " + args.Exception.GetType().Name);
            // Only I/O, cancellation and Win32 errors are shown and marked handled. Other UI
            // exceptions are only logged and stay unhandled, so WPF's default termination follows.
            if (args.Exception is IOException or OperationCanceledException or System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(
                    "Garbenia encountered an error:\n\n" + args.Exception.Message,
                    "Garbenia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                args.Handled = true;
            }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            _logService.Error("UNHANDLED DOMAIN: " + args.ExceptionObject.GetType().Name);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _logService.Warn("UNOBSERVED TASK: " + args.Exception.GetType().Name);
            // Marking the exception observed keeps it from escalating; it is only logged as a
            // warning.
            args.SetObserved();
        };
    }

    /// <summary>
    /// Runs on the UI thread, so the awaits here resume on the dispatcher and the dialogs can be
    /// shown directly.
    /// </summary>
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        _settingsService = new SettingsService();
        try
        {
            // This is the first settings read, so a settings file that can't be opened ends the
            // app before the database is touched.
            _logService.SetDiagnosticDeadline(_settingsService.GetSettings().General.DiagnosticUntilUtc);
        }
        catch (Exception ex)
        {
            _logService.Error("Settings initialization failed: " + ex.GetType().Name);
            MessageBox.Show("Garbenia could not open your settings. Check access to your Garbenia data folder and try again.", "Garbenia", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        try
        {
            using var db = new AppDbContext();
            // Pending EF Core migrations must be applied before any service reads call history.
            db.Database.Migrate();
        }
        catch (Exception ex)
        {
            _logService.Error("Database init failed: " + ex.GetType().Name);
            MessageBox.Show("Garbenia could not open your call history. Check the data folder and available disk space, then try again.", "Call history", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        _licenseService = new LicenseService(_settingsService, _logService);
        _licenseService.BeforeReset += () => WindowsStartup.SetEnabled(false);
        if (_settingsService.NeedsSignIn)
        {
            MessageBox.Show("Your saved phone settings could not be read. Please sign in again.", "Garbenia", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Tray start needs both the startup argument and Windows startup still being enabled.
        var startInTray = e.Args.Contains(WindowsStartup.Argument, StringComparer.OrdinalIgnoreCase)
            && WindowsStartup.Enabled;
        // Repeats until access is settled. An unprovisioned licence shows the licence window and
        // breaks on success. Otherwise an online check runs: an offline result or an allowed tray
        // start with a session token skips login. Revoked or Expired (with readable settings)
        // resets and loops again. Any other outcome shows login, and a login reset request also
        // loops.
        while (true)
        {
            if (!_licenseService.IsProvisioned())
            {
                var licenceWindow = new LicenseWindow(_licenseService);
                if (licenceWindow.ShowDialog() != true || !licenceWindow.Provisioned)
                {
                    Shutdown();
                    return;
                }
                break;
            }

            var startupAccess = await _licenseService.CheckOnceAsync();
            if (startupAccess.OfflineLastCheck != null ||
                (startInTray && startupAccess.Allowed &&
                 !string.IsNullOrWhiteSpace(_licenseService.GetLicense()?.SessionToken)))
            {
                break;
            }
            if (startupAccess.Status is LicenseStatus.Revoked or LicenseStatus.Expired &&
                !_settingsService.NeedsSignIn)
            {
                MessageBox.Show(startupAccess.Message, "Garbenia", MessageBoxButton.OK, MessageBoxImage.Warning);
                _licenseService.ResetAll();
                continue;
            }

            var loginWindow = new LoginWindow(_licenseService);
            if (loginWindow.ShowDialog() == true && loginWindow.LoggedIn)
            {
                break;
            }

            if (!loginWindow.ResetRequested)
            {
                Shutdown();
                return;
            }
        }

        // Services are built only after access is settled; the webhook service is created first
        // because SipService takes it.
        var audioService = new AudioService(_logService);
        _webhookService = new WebhookService(_settingsService, _logService);
        var callHistoryService = new CallHistoryService();
        _sipService = new SipService(_settingsService, _webhookService, _logService, callHistoryService);
        var mainVm = new MainViewModel(_sipService, audioService, _webhookService, callHistoryService,
            _settingsService, _logService, _licenseService);
        var updateChannel = new UpdateChannel();
        // The update view model gets a callback to test whether a call is active, the Shutdown
        // delegate and the shutdown token.
        var updateVm = new UpdateViewModel(updateChannel, typeof(App).Assembly.GetName().Version,
            () => _sipService.IsInCall, UpdateChannel.EnabledByPolicy, _logService, Shutdown, _maintenanceStop.Token);
        mainVm.Updates = updateVm;
        _sipService.Calls.Changed += updateVm.CallStateChanged;
        mainVm.ApplyAccess(_licenseService.Access);
        _mainWindow = new MainWindow();
        _mainWindow.SetViewModel(mainVm);
        MainWindow = _mainWindow;
        if (!startInTray)
        {
            _mainWindow.Show();
        }
        // Set only once the main window exists, so from here closing the last window ends the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;

        mainVm.InitializeOnStartup();

        var stop = _maintenanceStop.Token;
        // Runs on the thread pool with the token captured locally; ShutdownCleanup waits for this
        // task.
        _maintenance = Task.Run(() => MaintainFilesAsync(_settingsService, callHistoryService, stop));
        _licenseService.LicenseStatusChanged += OnLicenseStatusChanged;
        _licenseService.LicenseConfigUpdated += OnLicenseConfigUpdated;
        // Added after the services exist and marshalled to the UI thread. The earlier handler that
        // disables Windows startup was registered first.
        _licenseService.BeforeReset += () => Dispatcher.Invoke(ShutdownCleanup);
        // Re-tests a pending revocation on every call state change, so a reset held back during a
        // call runs once the call ends.
        _sipService.Calls.Changed += FinishRevocationWhenIdle;
        _licenseService.StartPeriodicCheck();
        Microsoft.Win32.SystemEvents.PowerModeChanged += CheckLicenceOnResume;
        _ = updateVm.RunAsync();
        _logService.Log("Garbenia started");
    }

    /// <summary>
    /// The first pass runs immediately, then one runs per timer tick.
    /// </summary>
    private async Task MaintainFilesAsync(SettingsService settings, CallHistoryService history, CancellationToken stop)
    {
        var recordings = new RecordingQueue(RecordingQueue.DefaultRoot, _logService);
        var lastCleanup = DateTime.MinValue;
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            do
            {
                try
                {
                    var current = settings.GetSettings();
                    // Retention is clamped to 1..3650 days, for example 0 becomes 1 and 5000
                    // becomes 3650.
                    var cutoff = DateTime.UtcNow.AddDays(-Math.Clamp(current.General.RetentionDays, 1, 3650));
                    // lastCleanup starts at MinValue, so history is pruned on the first pass and
                    // then once per UTC day.
                    if (DateTime.UtcNow.Date != lastCleanup)
                    {
                        // Recorded before pruning, so a failed prune is not retried until the next
                        // day.
                        lastCleanup = DateTime.UtcNow.Date;
                        try
                        {
                            await history.PruneAsync(cutoff).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            _logService.Error("History cleanup failed: " + ex.GetType().Name);
                            // This loop is off the UI thread, so the warning is posted to the
                            // dispatcher.
                            Dispatcher.BeginInvoke(() => MessageBox.Show("Garbenia could not remove old calls from history.", "Call history", MessageBoxButton.OK, MessageBoxImage.Warning));
                        }
                    }
                    await recordings.ProcessAsync(current.Recording, cutoff, stop).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stop.IsCancellationRequested) { _logService.Warn("Recording queue: " + ex.GetType().Name); }
            }
            while (await timer.WaitForNextTickAsync(stop).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
    }

    /// <summary>
    /// Marshals the reload to the UI thread and skips it once teardown has begun.
    /// </summary>
    private void OnLicenseConfigUpdated(object? sender, EventArgs args)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed)
                return;
            if (_mainWindow?.DataContext is MainViewModel mainViewModel)
                mainViewModel.ReloadFromLicense();
            _sipService?.RefreshAccounts();
        });
    }

    /// <summary>
    /// Only a resume triggers a check; it runs on the UI thread with the shutdown token so teardown
    /// can cancel it.
    /// </summary>
    private void CheckLicenceOnResume(object? sender, Microsoft.Win32.PowerModeChangedEventArgs args)
    {
        if (args.Mode != Microsoft.Win32.PowerModes.Resume) return;
        Dispatcher.BeginInvoke(async () =>
        {
            if (_disposed || _revoked || _licenseService == null) return;
            try
            {
                await _licenseService.CheckOnceAsync(_maintenanceStop.Token);
            }
            catch (OperationCanceledException) when (_disposed)
            {
                // Shutdown cancelled the post-resume check.
            }
            catch (Exception ex)
            {
                _logService.Error("Licence check after resume: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Once revoked, later status changes are ignored. The periodic check is stopped, and the view
    /// model is updated before the reset is attempted.
    /// </summary>
    private void OnLicenseStatusChanged(object? sender, LicenseAccess access)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_disposed || _revoked)
                return;
            if (_mainWindow?.DataContext is not MainViewModel mainViewModel)
                return;
            _revoked = access.Status is LicenseStatus.Revoked or LicenseStatus.Expired;
            if (_revoked)
            {
                _licenseService?.StopPeriodicCheck();
            }
            mainViewModel.ApplyAccess(access);
            FinishRevocationWhenIdle();
        });
    }

    private void FinishRevocationWhenIdle()
    {
        // A missing SipService counts as in a call, so nothing happens before the services exist.
        if (!_revoked || _disposed || (_sipService?.IsInCall ?? true)) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Re-checked because a call may have started between queueing and running.
            if (_disposed || !_revoked || _sipService.IsInCall) return;
            // Cleared before the modal box pumps messages, so another queued attempt returns
            // instead of resetting twice.
            _revoked = false;
            MessageBox.Show("Your Garbenia licence has been deactivated. Garbenia will now reset.",
                "Licence deactivated", MessageBoxButton.OK, MessageBoxImage.Warning);
            _licenseService?.ResetAll();
            Shutdown();
        });
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        ShutdownCleanup();
    }

    /// <summary>
    /// Order matters: the resume handler is unhooked, maintenance is cancelled, and the thread
    /// blocks until that task ends. Only then are the token source and services disposed, so the
    /// loop never sees a disposed token.
    /// </summary>
    private void ShutdownCleanup()
    {
        if (_disposed)
            return;
        _disposed = true;
        _logService.Log("Garbenia shutting down");
        Microsoft.Win32.SystemEvents.PowerModeChanged -= CheckLicenceOnResume;
        _maintenanceStop.Cancel();
        _maintenance?.GetAwaiter().GetResult();
        _maintenanceStop.Dispose();
        _licenseService?.Dispose();
        _webhookService?.Dispose();
        _sipService?.Dispose();
    }
}
