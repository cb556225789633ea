using Microsoft.Win32;
using PDoomTray.Core;
using System.Windows;

namespace PDoomTray.UI;

// ThemeMode ("Dark"/"Light"/"System") re-themes every control, menu and
// dialog with no per-control code. The three choices are follow Windows,
// light and dark.
internal static class Theme
{
    public static string Current { get; private set; } = "system";
    public static event Action? Changed;

    public static void Apply(string choice)
    {
        // Any unrecognised value becomes "system", so Current only ever holds "light", "dark" or
        // "system".
        Current = choice is "light" or "dark"
            ? choice : "system";
        Application.Current.ThemeMode = Current switch
        {
            "light" => ThemeMode.Light,
            "dark" => ThemeMode.Dark,
            _ => ThemeMode.System
        };
        Changed?.Invoke();
    }

    /// <summary>
    /// For "system" this asks Windows on every read instead of caching.
    /// </summary>
    public static bool IsDark => Current switch
    {
        "light" => false,
        "dark" => true,
        _ => Native.IsDarkMode()
    };
}
