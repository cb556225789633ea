// Part of the stand-in for the public sources (see Program.cs).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PublicSources;

/// <summary>
/// An HTTP server on 127.0.0.1 that answers PDoomTray's requests, which arrive as
/// /{host}/{path}?{query}, from a data folder read on every request:
/// <c>wikipedia/{title}/{revid}@{yyyyMMddTHHmmssZ}.wikitext</c> holds a page's revisions, and
/// <c>stories.json</c> each host's stories with their age in hours, so that they stay recent.
/// </summary>
public sealed class SourcesServer : IDisposable
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly string _data;
    readonly HttpListener _listener = new();

    /// <summary>Starts serving <paramref name="dataDir"/>; port 0 takes a free one.</summary>
    public SourcesServer(string dataDir, int port = 0)
    {
        _data = dataDir;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => _listener.Close();

    async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var ctx = await _listener.GetContextAsync();
                _ = Task.Run(() => Answer(ctx));
            }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { }
        }
    }

    sealed record Reply(int Status, string Type, string Body, string? ETag = null);

    sealed record Story(string Host, string Title, string Url, double AgeHours, int Points = 0, string Language = "English");

    void Answer(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var url = ctx.Request.Url!;
            var parts = url.AbsolutePath.TrimStart('/').Split('/', 2);
            var (host, path) = (parts[0], "/" + (parts.Length > 1 ? parts[1] : ""));
            var q = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "");
            var now = DateTimeOffset.UtcNow;
            var reply = (host, path) switch
            {
                ("en.wikipedia.org", "/w/api.php") => Wikipedia(q),
                (_, "/feed") => Feed(host, now, ctx.Request.Headers["If-None-Match"]),
                ("hn.algolia.com", "/api/v1/search_by_date") => HackerNews(q, now),
                ("api.gdeltproject.org", "/api/v2/doc/doc") => Gdelt(q, now),
                _ => new Reply(404, "text/plain", "Not found: " + url.AbsolutePath),
            };
            res.StatusCode = reply.Status;
            if (reply.ETag != null) res.Headers["ETag"] = reply.ETag;
            if (reply.Status == 304) return;
            res.ContentType = reply.Type + "; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(reply.Body);
            res.OutputStream.Write(bytes);
        }
        catch (Exception ex)
        {
            res.StatusCode = 500;
            res.OutputStream.Write(Encoding.UTF8.GetBytes(ex.Message));
        }
        finally { res.Close(); }
    }

    static Reply Json(object value) => new(200, "application/json", JsonSerializer.Serialize(value, Web));

    List<Story> Stories(string host) =>
        JsonSerializer.Deserialize<List<Story>>(File.ReadAllText(Path.Combine(_data, "stories.json")), Web)!
            .Where(s => s.Host == host).ToList();

    /// <summary>
    /// action=query&amp;prop=revisions with formatversion=2: the newest revisions at or before
    /// rvstart (rvdir=older), up to rvlimit, or the page without revisions when there are none.
    /// </summary>
    Reply Wikipedia(Dictionary<string, string> q)
    {
        // Only revision queries get an answer; anything else gets a 400 error. Wikipedia's API
        // serves many other actions and properties.
        if (q.GetValueOrDefault("action") != "query" || q.GetValueOrDefault("prop") != "revisions")
            return new Reply(400, "application/json", """{"error":{"code":"badvalue","info":"Only action=query&prop=revisions is served."}}""");
        // The whole titles value is taken as one folder name. Wikipedia's API accepts several
        // titles separated by a vertical bar and answers for each.
        var title = q.GetValueOrDefault("titles", "");
        var dir = Path.Combine(_data, "wikipedia", title);
        if (!Directory.Exists(dir))
            return Json(new { batchcomplete = true, query = new { pages = new[] { new { ns = 0, title, missing = true } } } });

        var start = q.TryGetValue("rvstart", out var s) ? DateTimeOffset.Parse(s, CultureInfo.InvariantCulture) : DateTimeOffset.MaxValue;
        var limit = int.TryParse(q.GetValueOrDefault("rvlimit"), out var l) ? l : 1;
        var revisions = Directory.GetFiles(dir, "*.wikitext")
            .Select(f => (Path: f, Name: Path.GetFileNameWithoutExtension(f).Split('@')))
            .Select(f => (f.Path, Id: long.Parse(f.Name[0]), Time: DateTimeOffset.ParseExact(f.Name[1], "yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal)))
            .Where(r => r.Time <= start)
            .OrderByDescending(r => r.Time).Take(limit)
            .Select(r => new
            {
                revid = r.Id,
                timestamp = r.Time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                slots = new { main = new { contentmodel = "wikitext", contentformat = "text/x-wiki", content = File.ReadAllText(r.Path) } },
            }).ToList();
        object page = revisions.Count == 0 ? new { ns = 0, title } : new { ns = 0, title, revisions };
        return Json(new { batchcomplete = true, query = new { pages = new[] { page } } });
    }

    /// <summary>The host's stories as RSS. The ETag follows the stored items, not the clock.</summary>
    Reply Feed(string host, DateTimeOffset now, string? ifNoneMatch)
    {
        var items = Stories(host);
        if (items.Count == 0) return new Reply(404, "text/plain", "No feed for " + host);
        var etag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", items.Select(i => $"{i.Title}\t{i.Url}\t{i.AgeHours}")))))[..16] + "\"";
        if (ifNoneMatch == etag) return new Reply(304, "", "", etag);
        var rss = new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
            new XElement("title", host), new XElement("link", $"https://{host}/"),
            items.OrderBy(i => i.AgeHours).Select(i => new XElement("item",
                new XElement("title", i.Title), new XElement("link", i.Url),
                new XElement("pubDate", (now - TimeSpan.FromHours(i.AgeHours)).ToString("r", CultureInfo.InvariantCulture))))));
        return new Reply(200, "application/rss+xml", new XDocument(rss).ToString(), etag);
    }

    /// <summary>
    /// search_by_date: stories whose title has every word of the query (as a word prefix) and that
    /// pass every numericFilters condition, newest first, up to hitsPerPage.
    /// </summary>
    Reply HackerNews(Dictionary<string, string> q, DateTimeOffset now)
    {
        var words = q.GetValueOrDefault("query", "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var filters = q.GetValueOrDefault("numericFilters", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => Regex.Match(f.Trim(), @"^(\w+)\s*(<=|>=|<|>|=)\s*(-?\d+)$")).ToList();
        var perPage = int.TryParse(q.GetValueOrDefault("hitsPerPage"), out var n) ? n : 20;
        // Words are matched only against titles, as word prefixes, and any other parameter such as
        // tags is ignored. Algolia's search also covers fields like the URL and author. objectID
        // here is the story's position in stories.json, not a Hacker News item id.
        var hits = Stories("hn.algolia.com")
            .Select((s, i) => new { title = s.Title, url = s.Url, objectID = (i + 1).ToString(CultureInfo.InvariantCulture),
                                    created_at_i = (now - TimeSpan.FromHours(s.AgeHours)).ToUnixTimeSeconds(), points = s.Points })
            .Where(h => words.All(w => Regex.IsMatch(h.title, @"\b" + Regex.Escape(w), RegexOptions.IgnoreCase)))
            .Where(h => filters.All(f =>
            {
                if (!f.Success) return false;
                long have = f.Groups[1].Value switch { "points" => h.points, "created_at_i" => h.created_at_i, _ => long.MinValue };
                long want = long.Parse(f.Groups[3].Value, CultureInfo.InvariantCulture);
                return have != long.MinValue && f.Groups[2].Value switch
                {
                    "<" => have < want, "<=" => have <= want, ">" => have > want, ">=" => have >= want, _ => have == want,
                };
            }))
            .OrderByDescending(h => h.created_at_i).Take(perPage).ToList();
        // nbHits counts only the returned page. Algolia's nbHits gives the total number of
        // matches.
        return Json(new { hits, nbHits = hits.Count, hitsPerPage = perPage });
    }

    /// <summary>
    /// DOC API artlist: articles whose title matches the query (terms and "phrases", OR between
    /// them, parentheses, sourcelang:) and that were seen within timespan, newest first, up to
    /// maxrecords.
    /// </summary>
    Reply Gdelt(Dictionary<string, string> q, DateTimeOffset now)
    {
        var tokens = Regex.Matches(q.GetValueOrDefault("query", ""), @"\(|\)|""[^""]*""|[^\s()""]+").Select(m => m.Value).ToList();
        var i = 0;
        var match = Sequence(tokens, ref i);
        var span = Regex.Match(q.GetValueOrDefault("timespan", "3m"), @"^(\d+)\s*(min|h|d|w|m)", RegexOptions.IgnoreCase) is { Success: true } t
            ? int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture) * t.Groups[2].Value.ToLowerInvariant() switch
            {
                "min" => TimeSpan.FromMinutes(1), "h" => TimeSpan.FromHours(1), "d" => TimeSpan.FromDays(1),
                "w" => TimeSpan.FromDays(7), _ => TimeSpan.FromDays(30),
            }
            : TimeSpan.FromDays(90);
        var max = int.TryParse(q.GetValueOrDefault("maxrecords"), out var m) ? m : 75;
        // Queries are matched against titles only, while GDELT's DOC API searches article text.
        var articles = Stories("api.gdeltproject.org")
            .Where(s => TimeSpan.FromHours(s.AgeHours) <= span && match(s))
            .OrderBy(s => s.AgeHours).Take(max)
            .Select(s => new
            {
                url = s.Url, title = s.Title,
                seendate = (now - TimeSpan.FromHours(s.AgeHours)).UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
                domain = new Uri(s.Url).Host.Replace("www.", ""), language = s.Language,
            }).ToList();
        return Json(new { articles });
    }

    // Items side by side must all match; OR joins the items on either side of it.
    static Func<Story, bool> Sequence(List<string> tokens, ref int i)
    {
        var all = new List<Func<Story, bool>>();
        while (i < tokens.Count && tokens[i] != ")")
        {
            var item = Item(tokens, ref i);
            while (i < tokens.Count && tokens[i] == "OR")
            {
                i++;
                var (left, right) = (item, Item(tokens, ref i));
                item = s => left(s) || right(s);
            }
            all.Add(item);
        }
        return s => all.All(f => f(s));
    }

    static Func<Story, bool> Item(List<string> tokens, ref int i)
    {
        var t = tokens[i++];
        if (t == "(")
        {
            var inner = Sequence(tokens, ref i);
            i++; // the closing parenthesis
            return inner;
        }
        if (t.StartsWith("sourcelang:", StringComparison.OrdinalIgnoreCase))
            return s => s.Language.Equals(t["sourcelang:".Length..], StringComparison.OrdinalIgnoreCase);
        var term = new Regex(@"\b" + Regex.Escape(t.Trim('"')) + @"\b", RegexOptions.IgnoreCase);
        return s => term.IsMatch(s.Title);
    }
}
