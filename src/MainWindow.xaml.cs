/*
 * Hosts the main window and ties it to a MainViewModel. SetViewModel wires up the tray icon, the
 * settings and the property-change subscriptions. Each change to ShowIncomingCall or
 * ShowCallWaiting rebuilds the global call hotkeys, and for incoming calls it shows or closes a
 * corner popup while the window is hidden. The tray icon shows presence status in its tooltip and
 * as a drawn colored dot, and its menu sets status, reopens the window or quits. Closing and
 * minimizing hide to the tray when CloseToTray is on, and Window_Closing tears down the popup and
 * tray objects only after Quit or with that setting off.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Garbenia.Models;
using Garbenia.Services;
using Garbenia.ViewModels;
using Garbenia.Views;

namespace Garbenia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Global answer and reject shortcut registration; it is non-null only while a call is ringing
    /// or waiting, and each refresh replaces it.
    /// </summary>
    private RingingHotkeys? _hotkeys;
    private NotifyIcon? _trayIcon;
    private ContextMenuStrip? _trayMenu;
    private MainViewModel? _viewModel;
    /// <summary>
    /// Set only by ForceClose, so that Window_Closing skips its close-to-tray cancel.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// The popup currently on screen, or null; ShowIncomingCallPopup closes any earlier one before
    /// it creates a new one.
    /// </summary>
    private IncomingCallPopup? _activePopup;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Meant to be called after construction. _viewModel is assigned before SetupTrayIcon because
    /// that method subscribes to tooltip updates only when _viewModel is non-null.
    /// </summary>
    public void SetViewModel(MainViewModel vm)
    {
        _viewModel = vm;
        DataContext = vm;
        SetupTrayIcon();
        // Saving settings re-registers the hotkeys, so changed shortcuts take effect at once if a
        // call is already ringing or waiting.
        vm.SettingsVM.SettingsSaved += (_, _) => RefreshHotkeys();
        // Application.Shutdown closes the window even when Window_Closing cancels, so the tray
        // icon and menu are disposed here as well.
        Closed += (_, _) => { _hotkeys?.Dispose(); _trayIcon?.Dispose(); _trayMenu?.Dispose(); };
        vm.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Hotkeys exist only while either call state is showing, so both flags trigger a rebuild;
        // only the incoming flag affects the popup.
        if (e.PropertyName is nameof(MainViewModel.ShowIncomingCall) or nameof(MainViewModel.ShowCallWaiting))
        {
            RefreshHotkeys();
        }

        if (e.PropertyName == nameof(MainViewModel.ShowIncomingCall))
        {
            HandleIncomingCallVisibility();
        }
    }

    private void RefreshHotkeys()
    {
        // The old registration is always dropped first, so the early return below leaves no
        // hotkeys when nothing is ringing or when no view model is set.
        _hotkeys?.Dispose();
        _hotkeys = null;
        if (_viewModel is not { ShowIncomingCall: true } and not { ShowCallWaiting: true })
        {
            return;
        }

        // EnsureHandle creates the window handle even if the window was never shown, so hotkeys
        // can be registered while the window is hidden in the tray.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
        _hotkeys = new RingingHotkeys(source, HandleCallShortcut);
        // A false result from Register is reported with a tray balloon that points the user to
        // Settings.
        if (!_hotkeys.Register(_viewModel.SettingsVM.SavedShortcuts))
        {
            _trayIcon?.ShowBalloonTip(6000, "Garbenia", "A call shortcut is in use. Choose another in Settings.", ToolTipIcon.Info);
        }
    }

    private void HandleCallShortcut(bool answer)
    {
        if (_viewModel is not { ShowIncomingCall: true } and not { ShowCallWaiting: true })
        {
            return;
        }

        // An incoming call takes priority over a waiting one; with both showing, for example, the
        // answer shortcut runs AnswerIncomingCommand.
        var command = _viewModel.ShowIncomingCall
            ? (answer ? _viewModel.AnswerIncomingCommand : _viewModel.RejectIncomingCommand)
            : (answer ? _viewModel.AnswerWaitingCommand : _viewModel.RejectWaitingCommand);
        if (!command.CanExecute(null))
        {
            return;
        }

        // Answering while the window is hidden brings the window back first; rejecting leaves it
        // hidden.
        if (answer && !IsVisible)
        {
            ShowFromTray();
        }

        command.Execute(null);
    }

    private void SetupTrayIcon()
    {
        _trayMenu = new ContextMenuStrip();
        // Each status item only calls SetUserStatus; the tray color and tooltip follow later
        // through the StatusText handler below.
        _trayMenu.Items.Add("Available", null, (_, _) => _viewModel?.SetUserStatus(UserPresenceStatus.Available));
        _trayMenu.Items.Add("Busy", null, (_, _) => _viewModel?.SetUserStatus(UserPresenceStatus.Busy));
        _trayMenu.Items.Add("Away", null, (_, _) => _viewModel?.SetUserStatus(UserPresenceStatus.Away));
        _trayMenu.Items.Add("Lunch", null, (_, _) => _viewModel?.SetUserStatus(UserPresenceStatus.Lunch));
        _trayMenu.Items.Add("Do Not Disturb", null, (_, _) => _viewModel?.SetUserStatus(UserPresenceStatus.DoNotDisturb));
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add("Open", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Quit", null, (_, _) => ForceClose());

        // The first icon and tooltip assume Available until the view model raises a StatusText
        // change.
        _trayIcon = new NotifyIcon
        {
            Icon = CreateTrayIcon(System.Drawing.Color.FromArgb(52, 211, 153)),
            ContextMenuStrip = _trayMenu,
            Visible = true,
            Text = "Garbenia - Available"
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();

        if (_viewModel != null)
        {
            _viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.StatusText) && _trayIcon != null)
                {
                    // The tooltip is the app name and status text, with the registration status on
                    // a second line. Both branches rebuild the full text because either part can
                    // change alone, but only a status change recolors the icon.
                    _trayIcon.Text = "Garbenia - " + _viewModel.StatusText + "\n" + _viewModel.RegistrationStatus;
                    UpdateTrayIconColor();
                }
                if (e.PropertyName == nameof(MainViewModel.RegistrationStatus) && _trayIcon != null)
                {
                    _trayIcon.Text = "Garbenia - " + _viewModel.StatusText + "\n" + _viewModel.RegistrationStatus;
                }
            };
        }
    }

    private void UpdateTrayIconColor()
    {
        if (_trayIcon == null || _viewModel == null)
        {
            return;
        }

        // Busy shares a color with DoNotDisturb, and Away shares one with Lunch; any other value
        // falls back to the Available color.
        System.Drawing.Color color = _viewModel.UserStatus switch
        {
            UserPresenceStatus.Available => System.Drawing.Color.FromArgb(52, 211, 153),
            UserPresenceStatus.Busy or UserPresenceStatus.DoNotDisturb => System.Drawing.Color.FromArgb(248, 113, 113),
            UserPresenceStatus.Away or UserPresenceStatus.Lunch => System.Drawing.Color.FromArgb(251, 191, 36),
            UserPresenceStatus.Offline => System.Drawing.Color.FromArgb(42, 72, 104),
            _ => System.Drawing.Color.FromArgb(52, 211, 153)
        };
        var previous = _trayIcon.Icon;
        _trayIcon.Icon = CreateTrayIcon(color);
        // Icon.FromHandle does not own the handle that GetHicon made, so the old one is destroyed here.
        if (previous is not null) { DestroyIcon(previous.Handle); previous.Dispose(); }
    }

    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

    private static Icon CreateTrayIcon(System.Drawing.Color color)
    {
        // Draws a 14-pixel dot, inset one pixel from each edge of the 16 by 16 bitmap, with a
        // one-pixel outline. The bitmap is disposed on return, after GetHicon has made an
        // unmanaged icon handle from it.
        using var bmp = new Bitmap(16, 16);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(color))
            {
                g.FillEllipse(brush, 1, 1, 14, 14);
                using (var pen = new Pen(System.Drawing.Color.FromArgb(11, 22, 34), 1f))
                    g.DrawEllipse(pen, 1, 1, 14, 14);
            }
        }
        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    private void ShowFromTray()
    {
        // Show alone leaves a minimized window minimized, so the state is set back to Normal
        // before activating.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    private void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    private void HandleIncomingCallVisibility()
    {
        if (_viewModel == null)
        {
            return;
        }

        // The popup and the balloon appear only when the main window is hidden. Whenever
        // ShowIncomingCall turns false, the popup is closed, whether or not the window is visible.
        if (_viewModel.ShowIncomingCall && !IsVisible)
        {
            ShowIncomingCallPopup();
            ShowTrayBalloon();
        }
        else if (!_viewModel.ShowIncomingCall)
        {
            CloseIncomingCallPopup();
        }
    }

    private void ShowIncomingCallPopup()
    {
        CloseIncomingCallPopup();

        // The popup's properties are plain auto-properties, so they are all assigned before Show.
        _activePopup = new IncomingCallPopup
        {
            AccountLabel = _viewModel!.IncomingAccount,
            CallerName = _viewModel.IncomingCallerName,
            CallerNumber = _viewModel.IncomingCallerNumber
        };
        // Answering from the popup restores the main window before it runs the command; both
        // handlers skip their command when CanExecute is false.
        _activePopup.CallAnswered += (_, _) =>
        {
            ShowFromTray();
            if (_viewModel.AnswerIncomingCommand.CanExecute(null))
                _viewModel.AnswerIncomingCommand.Execute(null);
        };
        _activePopup.CallRejected += (_, _) =>
        {
            if (_viewModel.RejectIncomingCommand.CanExecute(null))
                _viewModel.RejectIncomingCommand.Execute(null);
        };
        _activePopup.Show();
    }

    private void CloseIncomingCallPopup()
    {
        if (_activePopup != null)
        {
            // DismissQuietly detaches the popup's handlers before closing, so this close never
            // runs an answer or reject command.
            _activePopup.DismissQuietly();
            _activePopup = null;
        }
    }

    private void ShowTrayBalloon()
    {
        if (_trayIcon == null || _viewModel == null)
        {
            return;
        }

        // Uses the number when the caller name is null or empty.
        var caller = string.IsNullOrEmpty(_viewModel.IncomingCallerName)
            ? _viewModel.IncomingCallerNumber
            : _viewModel.IncomingCallerName;
        _trayIcon.ShowBalloonTip(10000, "Incoming Call", caller, ToolTipIcon.Info);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Hides the window instead of closing it unless Quit forced the close or CloseToTray is
        // off; a null view model also lets the close proceed.
        if (!_forceClose && _viewModel?.SettingsVM.CloseToTray == true)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        // Reached only on a real close: the popup is dismissed and the tray icon is disposed,
        // which removes it from the notification area.
        CloseIncomingCallPopup();
        _trayIcon?.Dispose();
        _trayIcon = null;
        _trayMenu?.Dispose();
    }

    private void StatusBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Opens the element's context menu on a left click, anchored to that element; marking the
        // event handled stops it from bubbling further.
        if (sender is FrameworkElement element && element.ContextMenu != null)
        {
            element.ContextMenu.PlacementTarget = element;
            element.ContextMenu.IsOpen = true;
            e.Handled = true;
        }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // With CloseToTray on, minimizing hides the window so that only the tray icon remains;
        // ShowFromTray restores it.
        if (WindowState == WindowState.Minimized && _viewModel?.SettingsVM.CloseToTray == true)
        {
            Hide();
        }
    }
}
