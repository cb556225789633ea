/*
 * Runs the tray icon: draws the current reading as the icon, keeps tooltip and menu labels in step
 * with the engine, and opens single instances of the breakdown and settings windows. Engine
 * changes and Windows theme changes are queued onto the dispatcher captured at construction and
 * end in Refresh. Efficiency mode is off while either window is open and comes back, with a memory
 * trim, once both have closed.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PDoomTray.Core;
using WinForms = System.Windows.Forms;

namespace PDoomTray.UI;

public sealed class TrayHost : IDisposable
{
    private readonly Engine _engine;
    private readonly Scheduler _scheduler;
    private readonly WinForms.NotifyIcon _icon;
    private readonly Dispatcher _ui;
    /// <summary>
    /// Last rendered icon, kept so it can be disposed once a newer one has replaced it on the
    /// NotifyIcon.
    /// </summary>
    private System.Drawing.Icon? _current;
    /// <summary>
    /// Each window field is non-null only while that window is open, which keeps one instance of
    /// each.
    /// </summary>
    private DetailsWindow? _details;
    private SettingsWindow? _settings;
    private WinForms.ToolStripMenuItem? _header, _startup, _update, _review;

    public TrayHost(Engine engine, Scheduler scheduler)
    {
        _engine = engine;
        _scheduler = scheduler;
        // Captured here, so the constructor must run on the UI thread; timers and BeginInvoke
        // calls all post to this dispatcher.
        _ui = Dispatcher.CurrentDispatcher;
        _icon = new WinForms.NotifyIcon
        {
            Visible = true,
            Text = "p(doom)",
            ContextMenuStrip = BuildMenu()
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left) ToggleDetails();
        };
        // BeginInvoke queues Refresh on the UI dispatcher, so icon and menu objects are touched on
        // their own thread whatever thread raises Changed.
        _engine.Changed += () => _ui.BeginInvoke(new Action(Refresh));
        SystemEvents.UserPreferenceChanged += OnThemeChanged;
        // BuildMenu ran in the initializer above, so the menu item fields that Refresh
        // dereferences are already set.
        Refresh();
        // Only retried while the user wants the icon shown and no attempt has yet been confirmed.
        if (_engine.Settings.KeepTrayVisible && !_engine.Settings.TrayVisibilityApplied)
            PromoteWhenRegistered();
    }

    // The parking flag only takes once Explorer has our tray registration;
    // right after login it does not exist yet, the flag falls off again and
    // Windows re-parks the icon. Retry until the registration shows up.
    private void PromoteWhenRegistered()
    {
        var attempt = 0;
        // The first try fires after 2 seconds and later ones every 10; six failures stop it, so
        // tries land at 2, 12, 22, 32, 42 and 52 seconds.
        var timer = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) =>
        {
            if (Native.SetTrayIconPromoted(true))
            {
                timer.Stop();
                // Persisting the flag keeps later starts from retrying.
                _engine.UpdateSettings(s => s.TrayVisibilityApplied = true);
                Log.Write("Tray icon set to show on the taskbar.");
            }
            else if (++attempt >= 6) timer.Stop();
            else timer.Interval = TimeSpan.FromSeconds(10);
        };
        timer.Start();
    }

    // Shown once, after the breakdown window has closed.
    private void HintOnce()
    {
        if (_engine.Settings.TrayHintShown) return;
        // The flag is saved before the toast goes out, so the hint is not repeated on the next
        // close.
        _engine.UpdateSettings(s => s.TrayHintShown = true);
        Notify("p(doom) keeps running on the taskbar",
               "Click the number to open it again. Don't see it? Click ^ next to the " +
               "clock and drag the number onto the taskbar.");
    }

    // While the toast is up the tray shows the app icon; the number is
    // drawn again a few seconds after the toast appears.
    private void Notify(string title, string text)
    {
        var shown = AppIcon();
        if (shown != null) _icon.Icon = shown;
        var send = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromMilliseconds(600) };
        send.Tick += (_, _) =>
        {
            send.Stop();
            _icon.ShowBalloonTip(8000, title, text, WinForms.ToolTipIcon.None);
            var restore = new DispatcherTimer(DispatcherPriority.Background, _ui) { Interval = TimeSpan.FromSeconds(3) };
            // Refresh puts the number icon back before the app icon is disposed, so the NotifyIcon
            // never holds a disposed icon.
            restore.Tick += (_, _) => { restore.Stop(); Refresh(); shown?.Dispose(); };
            restore.Start();
        };
        send.Start();
    }

    private static System.Drawing.Icon? AppIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/pdoom.ico"));
            // Any failure to load yields null, which Notify treats as no icon and leaves the
            // number in place.
            return info == null ? null : new System.Drawing.Icon(info.Stream, WinForms.SystemInformation.SmallIconSize);
        }
        catch { return null; }
    }

    private WinForms.ContextMenuStrip BuildMenu()
    {
        var menu = new WinForms.ContextMenuStrip
        {
            ShowImageMargin = false,
            ShowCheckMargin = true,
            Font = new System.Drawing.Font("Segoe UI", 9f)
        };
        _header = new WinForms.ToolStripMenuItem("p(doom)") { Enabled = false };
        _update = new WinForms.ToolStripMenuItem("Update now", null, (_, _) => RunNow(JobKind.Update));
        _review = new WinForms.ToolStripMenuItem("Run weekly review now", null, (_, _) => RunNow(JobKind.Review));
        _startup = new WinForms.ToolStripMenuItem("Start with Windows", null, (_, _) =>
        {
            // The tick is set from a fresh read after toggling rather than by CheckOnClick, so it
            // shows what the setter actually left in place.
            Native.StartsWithWindows = !Native.StartsWithWindows;
            _startup.Checked = Native.StartsWithWindows;
        })
        { CheckOnClick = false };

        menu.Items.AddRange([
            _header,
            new WinForms.ToolStripSeparator(),
            new WinForms.ToolStripMenuItem("Open breakdown", null, (_, _) => ShowDetails()) { Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) },
            _update, _review,
            new WinForms.ToolStripMenuItem("Settings…", null, (_, _) => ShowSettings()),
            _startup,
            new WinForms.ToolStripSeparator(),
            new WinForms.ToolStripMenuItem("Quit", null, (_, _) => System.Windows.Application.Current.Shutdown())
        ]);
        menu.Opening += (_, _) =>
        {
            // Startup is re-read on every open because the settings window can change it too.
            _startup.Checked = Native.StartsWithWindows;
            ApplyMenuTheme(menu);   // re-checked on every open (taskbar colour, theme changes)
        };
        return menu;
    }

    public void RunNow(JobKind kind)
    {
        // Not awaited, so the menu click returns at once; the reschedule happens when the job
        // finishes.
        _ = RunNowAsync(kind);
    }

    private async Task RunNowAsync(JobKind kind)
    {
        await _engine.RunAsync(kind, "manual");
        _scheduler.Reschedule();
    }

    // --- icon + menu labels ---

    private void Refresh()
    {
        // One Read call yields the latest reading, the last history entry and the last error.
        var (latest, last, err) = _engine.Read(s => (s.Latest, s.History.LastOrDefault(), s.LastError));
        // Falls back to the last history value; with neither, null renders the no-reading label.
        double? displayed = latest?.Value ?? last?.Value;

        var size = WinForms.SystemInformation.SmallIconSize.Width;
        var newIcon = TrayIconRenderer.Render(displayed, size);
        // The new icon is assigned before the old one is disposed, so the tray never shows a
        // disposed icon.
        _icon.Icon = newIcon;
        _current?.Dispose();
        _current = newIcon;

        var headline = displayed is double v ? $"p(doom) {v:0.0}%" : "p(doom): no reading yet";
        // Status priority: busy text first, then an error notice, then the update time, then the
        // waiting text.
        var status = _engine.Busy ? _engine.BusyText :
            err != null ? "Last update had a problem. Open for details." :
            latest != null ? $"Updated {latest.Time:MMM d, h:mm tt}" : "Waiting for first update";
        var tip = headline + "\n" + status;
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;   // NotifyIcon.Text caps at 127 chars

        _header!.Text = headline;
        _update!.Enabled = _review!.Enabled = !_engine.Busy;
    }

    // --- windows ---

    private void ToggleDetails()
    {
        // Closes only when the breakdown is both visible and active; otherwise it is shown or
        // brought forward.
        if (_details is { IsVisible: true, IsActive: true }) _details.Close();
        else ShowDetails();
    }

    public void ShowDetails()
    {
        if (_details == null)
        {
            Native.SetEfficiencyMode(false);   // responsive while the window is open
            _details = new DetailsWindow(_engine, _scheduler, this);
            // The field is cleared first so WindowClosed sees no open breakdown; the one-time hint
            // follows this close.
            _details.Closed += (_, _) => { _details = null; HintOnce(); WindowClosed(); };
            _details.Show();
        }
        _details.Activate();
    }

    public void ShowSettings()
    {
        if (_settings == null)
        {
            Native.SetEfficiencyMode(false);
            _settings = new SettingsWindow(_engine, _scheduler);
            _settings.Closed += (_, _) => { _settings = null; Refresh(); WindowClosed(); };
            _settings.Show();
        }
        _settings.Activate();
    }

    // After the last window closes, go back to efficiency mode and trim the
    // working set. Posted rather than done inline so WPF has finished tearing
    // the window down before we trim.
    private void WindowClosed()
    {
        // Returns while either window remains open, so efficiency mode only comes back after both
        // are closed.
        if (_details != null || _settings != null) return;
        Native.SetEfficiencyMode(true);
        _ui.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)Native.TrimMemory);
    }

    // Re-draw when Windows switches between light and dark apps.
    private void OnThemeChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General) _ui.BeginInvoke(new Action(Refresh));
    }

    // Right-click menu restyled by hand: a professional renderer repaints it
    // on every open, following whether the taskbar is light or dark.
    private static void ApplyMenuTheme(WinForms.ContextMenuStrip m)
    {
        // Renderer and colours are rebuilt on every call; disabled items such as the header get
        // the dimmer text colour.
        var dark = Native.IsTaskbarDark();
        m.Renderer = new WinForms.ToolStripProfessionalRenderer(new MenuColors(dark))
        { RoundedEdges = true };
        m.BackColor = dark ? System.Drawing.Color.FromArgb(44, 44, 44)
                           : System.Drawing.Color.FromArgb(249, 249, 249);
        foreach (WinForms.ToolStripItem item in m.Items)
            item.ForeColor = !item.Enabled
                ? (dark ? System.Drawing.Color.FromArgb(160, 160, 160) : System.Drawing.Color.FromArgb(110, 110, 110))
                : (dark ? System.Drawing.Color.FromArgb(240, 240, 240) : System.Drawing.Color.FromArgb(25, 25, 25));
    }

    /// <summary>
    /// Hover, selection and check backgrounds share one shade, borders and separators another, and
    /// margins match the menu background.
    /// </summary>
    private sealed class MenuColors : WinForms.ProfessionalColorTable
    {
        private readonly bool _dark;
        public MenuColors(bool dark) => _dark = dark;
        private System.Drawing.Color Bg => _dark ? System.Drawing.Color.FromArgb(44, 44, 44) : System.Drawing.Color.FromArgb(249, 249, 249);
        private System.Drawing.Color Hover => _dark ? System.Drawing.Color.FromArgb(62, 62, 62) : System.Drawing.Color.FromArgb(234, 234, 234);
        private System.Drawing.Color Line => _dark ? System.Drawing.Color.FromArgb(70, 70, 70) : System.Drawing.Color.FromArgb(224, 224, 224);

        public override System.Drawing.Color ToolStripDropDownBackground => Bg;
        public override System.Drawing.Color MenuBorder => Line;
        public override System.Drawing.Color MenuItemBorder => Hover;
        public override System.Drawing.Color MenuItemSelected => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => Hover;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => Hover;
        public override System.Drawing.Color SeparatorDark => Line;
        public override System.Drawing.Color SeparatorLight => Line;
        public override System.Drawing.Color ImageMarginGradientBegin => Bg;
        public override System.Drawing.Color ImageMarginGradientMiddle => Bg;
        public override System.Drawing.Color ImageMarginGradientEnd => Bg;
        public override System.Drawing.Color CheckBackground => Hover;
        public override System.Drawing.Color CheckSelectedBackground => Hover;
        public override System.Drawing.Color CheckPressedBackground => Hover;
    }

    public void Dispose()
    {
        // SystemEvents is static and holds its handlers, so unhooking is what lets this instance
        // go.
        SystemEvents.UserPreferenceChanged -= OnThemeChanged;
        _scheduler.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        _current?.Dispose();
    }
}
