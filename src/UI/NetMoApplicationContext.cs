/*
 * Owns the application's lifetime: it builds the taskbar overlay, the network monitor, a
 * one-second layout timer and the tray icon, and routes speed samples to the overlay on its UI
 * thread. The monitor and timer are started through BeginInvoke, so they begin once the message
 * loop runs. Shutdown has two queued steps: BeginShutdown unhooks events and stops work, then
 * CompleteShutdown frees resources and ends the process.
 */
using NetMo.Network;
using NetMo.Settings;

namespace NetMo.UI;

public sealed class NetMoApplicationContext : ApplicationContext
{
    private readonly AppSettings _settings;
    private readonly NotifyIcon _trayIcon;
    private readonly TaskbarOverlayForm _overlay;
    private readonly NetworkMonitor _monitor;
    private readonly System.Windows.Forms.Timer _layoutTimer;
    /// <summary>
    /// Kept in a field so the same delegate can be removed from the static SystemEvents event in
    /// BeginShutdown.
    /// </summary>
    private readonly EventHandler? _displaySettingsChangedHandler;
    private bool _isShuttingDown;

    public NetMoApplicationContext(AppSettings settings)
    {
        _settings = settings;
        _overlay = new TaskbarOverlayForm(_settings);
        _overlay.Show();

        _monitor = new NetworkMonitor(_settings);
        _monitor.SpeedUpdated += OnSpeedUpdated;

        _layoutTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _layoutTimer.Tick += (_, _) => _overlay.Reposition();

        _trayIcon = new NotifyIcon
        {
            Text = "NetMo 网络监控（右键设置）",
            Icon = AppIcons.GetTrayIcon(),
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };

        // A display change clears the cached taskbar handles first, so Reposition looks them up
        // afresh.
        _displaySettingsChangedHandler = (_, _) =>
        {
            TaskbarHelper.InvalidateCache();
            _overlay.Reposition();
        };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += _displaySettingsChangedHandler;

        // Show above creates the overlay's handle, which BeginInvoke needs; the queued start runs
        // once Application.Run pumps messages.
        _overlay.BeginInvoke(new Action(() =>
        {
            _monitor.Start();
            _layoutTimer.Start();
        }));
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();

        var settingsItem = new ToolStripMenuItem("设置...");
        settingsItem.Click += (_, _) => OpenSettings();

        var exitItem = new ToolStripMenuItem("退出");
        // Exit is queued rather than run inline, so shutdown starts after the menu click has
        // finished.
        exitItem.Click += (_, _) => _overlay.BeginInvoke(new Action(BeginShutdown));

        menu.Items.Add(settingsItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exitItem);
        return menu;
    }

    private void BeginShutdown()
    {
        // Makes a second call, such as Dispose after Exit, do nothing.
        if (_isShuttingDown)
        {
            return;
        }

        _isShuttingDown = true;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= _displaySettingsChangedHandler;
        _monitor.SpeedUpdated -= OnSpeedUpdated;
        _layoutTimer.Stop();
        _monitor.Stop();
        _overlay.RequestShutdown();
        // Queued so that messages already posted to the overlay are handled before it is detached
        // and the process exits.
        _overlay.BeginInvoke(new Action(CompleteShutdown));
    }

    private void CompleteShutdown()
    {
        _overlay.DetachFromTaskbar();
        _layoutTimer.Dispose();
        _monitor.Dispose();
        _trayIcon.Dispose();
        Environment.Exit(0);
    }

    private void OpenSettings()
    {
        using var dialog = new SettingsForm(_settings);
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Values are copied onto the shared instance, because the overlay and the monitor were
        // built with this same object.
        var next = dialog.BuildSettings();
        _settings.UseAllActiveAdapters = next.UseAllActiveAdapters;
        _settings.SelectedAdapterIds = next.SelectedAdapterIds;
        _settings.RefreshIntervalMs = next.RefreshIntervalMs;
        _settings.StartWithWindows = next.StartWithWindows;
        _settings.DisplayOffsetX = next.DisplayOffsetX;
        _settings.BackgroundMode = next.BackgroundMode;
        _settings.Save();

        _overlay.ApplySettings(_settings);
        _monitor.ApplySettings(_settings);
    }

    private void OnSpeedUpdated(object? sender, SpeedSample sample)
    {
        if (_isShuttingDown || _overlay.IsDisposed)
        {
            return;
        }

        // SpeedUpdated may fire off the UI thread; the sample is then marshalled to the overlay
        // without waiting.
        if (_overlay.InvokeRequired)
        {
            _overlay.BeginInvoke(new Action(() => _overlay.UpdateSpeed(sample)));
            return;
        }

        _overlay.UpdateSpeed(sample);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_isShuttingDown)
        {
            BeginShutdown();
        }

        base.Dispose(disposing);
    }
}
