using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using PublicSources;

// The tests share one data folder (Store.Dir is read once), so they don't run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDoomTray.Tests;

/// <summary>
/// Points the Core at a temporary data folder and at a local stand-in for the public sources,
/// before any test touches it (both settings are read once).
/// </summary>
static class TestEnv
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), $"pdoom-tests-{Environment.ProcessId}");
    static readonly string SourcesDir = Path.Combine(Path.GetTempPath(), $"pdoom-sources-{Environment.ProcessId}");
    // The stand-in's sample data, copied next to the tests by the build.
    static readonly string SampleDir = Path.Combine(AppContext.BaseDirectory, "data");
    static SourcesServer _sources = null!;
    static int _port;
    static TcpListener? _raw;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("PDOOM_DATA_DIR", DataDir);
        ResetSources();
        StartSources();
        Environment.SetEnvironmentVariable("PDOOM_SOURCES_URL", _sources.BaseUrl);
    }

    /// <summary>Empties the data folder, as on a new install.</summary>
    public static void Reset()
    {
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true);
        Directory.CreateDirectory(DataDir);
    }

    /// <summary>The sample P(doom) revision that the stand-in ships.</summary>
    public static string SampleRevision =>
        File.ReadAllText(Directory.GetFiles(Path.Combine(SampleDir, "wikipedia", "P(doom)")).Single());

    /// <summary>Puts the stand-in's sources back to its sample.</summary>
    public static void ResetSources()
    {
        if (Directory.Exists(SourcesDir)) Directory.Delete(SourcesDir, true);
        foreach (var f in Directory.GetFiles(SampleDir, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(SourcesDir, Path.GetRelativePath(SampleDir, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
    }

    /// <summary>Stores a newer revision of Wikipedia's P(doom) page.</summary>
    public static void AddRevision(long id, DateTimeOffset time, string wikitext) =>
        File.WriteAllText(Path.Combine(SourcesDir, "wikipedia", "P(doom)", $"{id}@{time.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}.wikitext"), wikitext);

    public static void StopSources() => _sources.Dispose();

    /// <summary>
    /// Until <see cref="StartSources"/>, a bare TCP server holds the stand-in's port: with no
    /// reply it never answers, else it sends the raw <paramref name="reply"/> to requests for
    /// <paramref name="path"/> and closes every other connection.
    /// </summary>
    public static void ReplaceSources(string? path = null, string? reply = null)
    {
        StopSources();
        var raw = _raw = new TcpListener(IPAddress.Loopback, _port);
        raw.Start();
        if (reply != null) _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await raw.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                var head = await reader.ReadLineAsync();
                while (await reader.ReadLineAsync() is { Length: > 0 }) { }
                if (head!.Contains(" " + path + " ")) await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            }
        });
    }

    /// <summary>Starts the stand-in, on the same port as before once there was one.</summary>
    public static void StartSources()
    {
        _raw?.Stop();
        _raw = null;
        _sources = new SourcesServer(SourcesDir, _port);
        _port = new Uri(_sources.BaseUrl).Port;
    }
}
