using System.Runtime.CompilerServices;

// The tests share one data folder (Store.Dir is read once), so they don't run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDoomTray.Tests;

/// <summary>Points the Core at a temporary data folder before any test touches it.</summary>
static class TestEnv
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), $"pdoom-tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("PDOOM_DATA_DIR", DataDir);

    /// <summary>Empties the data folder, as on a new install.</summary>
    public static void Reset()
    {
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(DataDir);
    }
}
