// STAND-IN: a local replacement for the public sources that PDoomTray reads over the internet
// (Wikipedia's API, the Transformer, AI Safety Newsletter and Import AI feeds, Hacker News search
// and GDELT), which these machines can't reach. It answers the same requests from the files in a
// data folder. Point the program at it with PDOOM_SOURCES_URL.
//
//   dotnet run --project stubs/PublicSources [-- --port 8787 --data DIR]

using PublicSources;

var port = 8787;
var data = Path.Combine(AppContext.BaseDirectory, "data");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") data = Path.GetFullPath(args[i + 1]);
}

using var server = new SourcesServer(data, port);
Console.WriteLine($"Serving {data} at {server.BaseUrl}");
Console.WriteLine($"Run PDoomTray with PDOOM_SOURCES_URL={server.BaseUrl}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
