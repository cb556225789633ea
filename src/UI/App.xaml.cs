using System.Windows;
using PDoomTray.Core;

namespace PDoomTray.UI;

/// <summary>
/// A tray program with no main window: it lives in the notification area and shuts down only
/// when the tray menu's Quit asks it to.
/// </summary>
public partial class App : Application
{
    private TrayHost? _tray;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        var engine = new Engine();
        Theme.Apply(engine.Settings.Theme);
        var scheduler = new Scheduler(engine);
        _tray = new TrayHost(engine, scheduler);
        scheduler.Start();
        // Idle in the tray until a window opens; TrayHost switches this off and on again.
        Native.SetEfficiencyMode(true);
    }

    // TrayHost disposes the scheduler it was handed.
    private void OnExit(object sender, ExitEventArgs e) => _tray?.Dispose();
}
