using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PDoomTray.UI;

/// <summary>The Windows calls the UI makes: theme, tray, start-up, power and memory.</summary>
internal static class Native
{
    const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string NotifyIconSettingsKey = @"Control Panel\NotifyIconSettings";
    const string RunValue = "PDoomTray";

    static string ExePath => Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName;

    /// <summary>Windows apps use the dark theme.</summary>
    public static bool IsDarkMode() => PersonalizeFlag("AppsUseLightTheme") == 0;

    /// <summary>The taskbar and the Start menu use the dark theme.</summary>
    public static bool IsTaskbarDark() => PersonalizeFlag("SystemUsesLightTheme") == 0;

    // A missing value means light, which is what Windows shows then.
    static int PersonalizeFlag(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue(name) is int v ? v : 1;
    }

    /// <summary>
    /// Shows (or parks) our icon on the taskbar rather than in the overflow flyout. False while
    /// Explorer has not registered this executable's icon yet.
    /// </summary>
    public static bool SetTrayIconPromoted(bool promoted)
    {
        using var root = Registry.CurrentUser.OpenSubKey(NotifyIconSettingsKey);
        if (root == null) return false;
        foreach (var name in root.GetSubKeyNames())
        {
            using var entry = root.OpenSubKey(name, writable: true);
            if (entry?.GetValue("ExecutablePath") is not string path
                || !string.Equals(path, ExePath, StringComparison.OrdinalIgnoreCase)) continue;
            entry.SetValue("IsPromoted", promoted ? 1 : 0, RegistryValueKind.DWord);
            return true;
        }
        return false;
    }

    /// <summary>This executable runs when the user signs in.</summary>
    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string cmd
                   && string.Equals(cmd.Trim('"'), ExePath, StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value) key.SetValue(RunValue, $"\"{ExePath}\"");
            else key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Efficiency mode: power throttling (EcoQoS) and idle priority while the app sits in the
    /// tray, full speed while a window is open.
    /// </summary>
    public static void SetEfficiencyMode(bool on)
    {
        var state = new PowerThrottlingState
        {
            Version = PowerThrottlingCurrentVersion,
            ControlMask = PowerThrottlingExecutionSpeed,
            StateMask = on ? PowerThrottlingExecutionSpeed : 0,
        };
        // Windows versions before 10 1709 don't know the class; the priority still applies.
        SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<PowerThrottlingState>());
        using var self = Process.GetCurrentProcess();
        try { self.PriorityClass = on ? ProcessPriorityClass.Idle : ProcessPriorityClass.Normal; }
        catch (Win32Exception) { }
    }

    /// <summary>Hands the pages of the working set back to Windows.</summary>
    public static void TrimMemory() => SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);

    /// <summary>Opens a link in the default browser.</summary>
    public static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DestroyIcon(IntPtr hIcon);

    const int ProcessPowerThrottling = 4;   // PROCESS_INFORMATION_CLASS
    const uint PowerThrottlingCurrentVersion = 1, PowerThrottlingExecutionSpeed = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct PowerThrottlingState
    {
        public uint Version, ControlMask, StateMask;
    }

    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetProcessInformation(IntPtr process, int infoClass, ref PowerThrottlingState info, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimum, nint maximum);
}
