/*
 * Settings dialog that loads the current settings into its controls, previews the theme live, and
 * on Save writes a full replacement settings object, applies tray visibility and startup, and
 * reschedules jobs. Unless Save ran, closing the window restores the theme that was in effect when
 * it opened.
 */
using System.Windows;
using System.Windows.Controls;
using PDoomTray.Core;

namespace PDoomTray.UI;

public partial class SettingsWindow : Window
{
    private readonly Engine _engine;
    private readonly Scheduler _scheduler;
    private readonly string _originalTheme;
    /// <summary>
    /// Stays false until the initial selection is set, so ThemeBox_SelectionChanged ignores
    /// selection changes raised during construction.
    /// </summary>
    private bool _ready;
    private bool _saved;

    public SettingsWindow(Engine engine, Scheduler scheduler)
    {
        _engine = engine;
        _scheduler = scheduler;
        InitializeComponent();
        _originalTheme = engine.Settings.Theme;

        // Falls back to the first item when no Tag matches the stored theme.
        ThemeBox.SelectedItem = ThemeBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == _originalTheme) ?? ThemeBox.Items[0];
        _ready = true;
        Closed += (_, _) =>
        {
            if (!_saved && Theme.Current != _originalTheme) Theme.Apply(_originalTheme);
        };

        var s = engine.Settings;
        for (var h = 0; h < 24; h++)
        {
            // Hours are added 0..23 in order, so each item's index equals its hour and
            // SelectedIndex can be set from the stored hours directly.
            var label = DateTime.Today.AddHours(h).ToString("h:mm tt",
                System.Globalization.CultureInfo.CurrentCulture);
            Hour1.Items.Add(new ComboBoxItem { Content = label, Tag = h });
            Hour2.Items.Add(new ComboBoxItem { Content = label, Tag = h });
        }
        // Fewer than two stored hours fall back to 7 and 19; Clamp keeps stray values inside
        // 0..23.
        var hours = s.UpdateHours.Length >= 2 ? s.UpdateHours : [7, 19];
        Hour1.SelectedIndex = Math.Clamp(hours[0], 0, 23);
        Hour2.SelectedIndex = Math.Clamp(hours[1], 0, 23);
        BatteryBox.IsChecked = s.DeferBelowBatteryPct > 0;
        StartupBox.IsChecked = Native.StartsWithWindows;
        TrayVisibleBox.IsChecked = s.KeepTrayVisible;

        DataText.Text = Text.DataCredit + " No account or key is " +
                        "needed, and nothing about you is sent anywhere: the app only downloads " +
                        "public pages. Everything it stores stays in the data folder on this PC.";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var h1 = (int)((ComboBoxItem)Hour1.SelectedItem).Tag!;
        var h2 = (int)((ComboBoxItem)Hour2.SelectedItem).Tag!;
        var s = _engine.Settings;

        var keep = TrayVisibleBox.IsChecked == true;
        if (keep != s.KeepTrayVisible || !s.TrayVisibilityApplied)
            Native.SetTrayIconPromoted(keep);

        // Set before Close so the Closed handler keeps the previewed theme.
        _saved = true;
        // Fields this dialog doesn't edit are copied across so the replacement keeps them. Hours
        // 19 and 7 store [7, 19]; 7 twice stores [7], which the constructor reopens as the 7/19
        // default.
        _engine.SaveSettings(new AppSettings
        {
            UpdateHours = new[] { h1, h2 }.Distinct().OrderBy(h => h).ToArray(),
            DeferBelowBatteryPct = BatteryBox.IsChecked == true ? 20 : 0,
            KeepTrayVisible = keep,
            TrayVisibilityApplied = true,
            TrayHintShown = s.TrayHintShown,
            Theme = Theme.Current,
            ReviewDay = s.ReviewDay,
            ReviewHour = s.ReviewHour
        });
        // A startup failure is only logged; saving and rescheduling still proceed.
        try { Native.StartsWithWindows = StartupBox.IsChecked == true; }
        catch (Exception ex) { Log.Write($"Startup toggle failed: {ex.Message}"); }
        _scheduler.Reschedule();
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || ThemeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string theme) return;
        Theme.Apply(theme);
    }

    private void TaskbarSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("ms-settings:taskbar") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write($"Taskbar settings: {ex.Message}"); }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer opens an existing folder; the quotes keep a path with spaces
        // as one argument.
        System.IO.Directory.CreateDirectory(Store.Dir);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            "explorer.exe", $"\"{Store.Dir}\"") { UseShellExecute = true });
    }
}
