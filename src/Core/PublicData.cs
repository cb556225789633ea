/*
 * Gathers AI-risk material from public web sources over one shared HttpClient: a settled revision
 * of the Wikipedia P(doom) article, and headlines from RSS newsletters, Hacker News search and
 * GDELT. FetchHeadlinesAsync runs every headline source at once, each under its own deadline,
 * filters the search sources with IsRelevant and merges the results with SameStory. Newsletter
 * ETags are shared between calls through a dictionary the caller owns. That dictionary is read at
 * the start of a call and written back once every source has finished. Diverse then turns the
 * merged list into a short display list, newest first.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace PDoomTray.Core;

// All live data comes from public, no-account sources.
public static class PublicData
{
    /// <summary>
    /// Only revisions at least this old are fetched, so recent edits have a day to be reverted or
    /// settle before they are shown.
    /// </summary>
    public static readonly TimeSpan WikiSettleTime = TimeSpan.FromHours(24);
    public const string WikiPage = "P(doom)";
    public const string WikiUrl = "https://en.wikipedia.org/wiki/P(doom)";

    /// <summary>
    /// Built once when the class is first used, so PDOOM_SOURCES_URL is read only at that point.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Keep connections warm: each fetch reuses the TCP + TLS session instead of
        // paying a fresh handshake on every tick.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        };
        // A non-empty PDOOM_SOURCES_URL sends every request to a stand-in for the public sources
        // at that address instead.
        HttpMessageHandler outer = Environment.GetEnvironmentVariable("PDOOM_SOURCES_URL") is { Length: > 0 } b
            ? new SourcesRedirect(b, handler) : handler;
        // This 30-second timeout is an outer limit; the per-source deadlines in
        // FetchHeadlinesAsync (15 and 6 seconds) normally cancel first.
        var client = new HttpClient(outer) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            "PDoomTray/1.0 (+https://maker.example; contact@maker.example)");
        return client;
    }

    /// <summary>
    /// Rewrites https://host/path?query to {base}/host/path?query, so that one local server can
    /// answer for every source.
    /// </summary>
    private sealed class SourcesRedirect(string baseUrl, HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var u = request.RequestUri!;
            request.RequestUri = new Uri(baseUrl.TrimEnd('/') + "/" + u.Host + u.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }

    public sealed record WikiRevision(long Id, DateTimeOffset Time, string Wikitext);

    public static async Task<WikiRevision> FetchWikipediaAsync(DateTimeOffset now, CancellationToken ct)
    {
        // With rvdir=older, rvstart=cutoff and rvlimit=1, the API returns the newest revision made
        // at or before now minus 24 hours.
        var cutoff = (now - WikiSettleTime).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var url = "https://en.wikipedia.org/w/api.php?action=query&prop=revisions&titles="
                  + Uri.EscapeDataString(WikiPage)
                  + "&rvprop=ids%7Ctimestamp%7Ccontent&rvslots=main&rvlimit=1&rvdir=older&rvstart="
                  + cutoff + "&format=json&formatversion=2&maxlag=5";
        var body = await Http.GetStringAsync(url, ct);
        using var json = JsonDocument.Parse(body);
        // If the page has no revisions array, GetProperty throws and the exception reaches the
        // caller.
        var page = json.RootElement.GetProperty("query").GetProperty("pages")[0];
        var rev = page.GetProperty("revisions")[0];
        var id = rev.GetProperty("revid").GetInt64();
        var ts = DateTimeOffset.Parse(rev.GetProperty("timestamp").GetString()!, CultureInfo.InvariantCulture);
        var text = rev.GetProperty("slots").GetProperty("main").GetProperty("content").GetString()!;
        return new WikiRevision(id, ts, text);
    }

    public static readonly (string Name, string Url)[] Newsletters =
    {
        ("Transformer", "https://www.transformernews.ai/feed"),
        ("AI Safety Newsletter", "https://newsletter.safe.ai/feed"),
        ("Import AI", "https://importai.substack.com/feed"),
    };

    public static async Task<List<Headline>> FetchHeadlinesAsync(
        DateTimeOffset now, Dictionary<string, string> etags, CancellationToken ct)
    {
        // A concurrent copy, because the newsletter tasks add ETags in parallel; the caller's
        // dictionary is updated only after all tasks finish.
        var tags = new System.Collections.Concurrent.ConcurrentDictionary<string, string>(etags);

        // Each source resolves independently against its own deadline — a slow source
        // returns what it has rather than dropping a healthy one along with it.
        async Task<List<Headline>> Bounded(string label,
            Func<CancellationToken, Task<List<Headline>>> fetch, int seconds)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(seconds));
            // The filter lets a timeout on the linked token, or any fetch failure, be logged and
            // turned into an empty list. If the caller's own token was cancelled, the exception
            // propagates instead.
            try { return await fetch(cts.Token); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            { Log.Write(label + " skipped: " + ex.Message); return new List<Headline>(); }
        }

        var tasks = Newsletters.Select(n => Bounded(n.Name,
            t => NewsletterAsync(n.Name, n.Url, now, tags, t), 15)).ToList();
        tasks.Add(Bounded("Hacker News", async t =>
            (await HackerNewsAsync(now, t)).Where(h => IsRelevant(h.Title)).ToList(), 15));
        // GDELT gets a short deadline and is skipped when the upstream refuses it.
        tasks.Add(Bounded("GDELT", async t =>
            (await GdeltAsync(t)).Where(h => IsRelevant(h.Title)).ToList(), 6));
        // WhenAll keeps task order, so the newsletters come first, then Hacker News, then GDELT.
        // The dedupe below keeps the first copy it meets, so a newsletter's version of a story
        // wins over the others.
        var all = (await Task.WhenAll(tasks)).SelectMany(x => x).ToList();

        // Entries are only added or overwritten here, never removed, so a feed that stops sending
        // an ETag keeps its old one.
        foreach (var kv in tags) etags[kv.Key] = kv.Value;

        // Cross-source dedupe: the same story reported by several newsletters and
        // mirrored on Hacker News should show once, not four times.
        var merged = new List<Headline>();
        // Each headline is compared with every one already kept, so the cost grows with the square
        // of the headline count.
        foreach (var h in all)
            if (!merged.Any(u => SameStory(u.Title, h.Title))) merged.Add(h);
        return merged;
    }

    private static readonly Regex Word = new Regex(@"[a-z0-9£$€]{3,}", RegexOptions.Compiled);
    private static readonly HashSet<string> Stop = new HashSet<string>
        { "the", "and", "for", "with", "that", "this", "from", "after", "into", "its", "are", "has", "have", "will", "new", "says", "say" };

    // Two headlines are the same story when they share enough significant words.
    public static bool SameStory(string a, string b)
    {
        // Matches lowercase runs of three or more letters, digits or currency signs, then drops
        // the stop words. Two-letter words such as "ai" therefore never count.
        HashSet<string> Words(string t) => Word.Matches(t.ToLowerInvariant())
            .Select(m => m.Value).Where(w => !Stop.Contains(w)).ToHashSet();
        var sa = Words(a); var sb = Words(b);
        if (sa.Count == 0 || sb.Count == 0) return false;
        var shared = sa.Intersect(sb).Count();
        // Example: {openai, releases, safety, report, model} and {openai, safety, report, delayed}
        // share 3 words. The smaller set has 4, and 3/4 = 0.75 ≥ 0.4, so they match. Sharing only
        // 2 words never matches, however short the titles are.
        return shared >= 3 && (double)shared / Math.Min(sa.Count, sb.Count) >= 0.4;
    }

    // Cap each source so no single heavy-hitting feed (e.g. Hacker News on an
    // AI-heavy day) crowds the others out of the visible list.
    public static List<Headline> Diverse(IEnumerable<Headline> items, int n, int perSource)
    {
        var counts = new Dictionary<string, int>();
        var result = new List<Headline>();
        // Example with n=3 and perSource=1: the newest item from each Via is kept until three are
        // chosen. Later items from the same source, and near-duplicates of kept titles, are
        // skipped.
        foreach (var h in items.OrderByDescending(h => h.Date))
        {
            if (result.Count >= n) break;
            counts.TryGetValue(h.Via, out var c);
            if (c >= perSource) continue;
            if (result.Any(x => SameStory(x.Title, h.Title))) continue;
            counts[h.Via] = c + 1;
            result.Add(h);
        }
        return result;
    }

    private static readonly Regex AiTerm = new Regex(@"\b(ai|agi|asi|a\.i(?=\.)|artificial intelligence|superintelligen\w*|openai|anthropic|deepmind|llms?|frontier models?|chatbots?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex RiskTerm = new Regex(@"\b(safety|safe|risks?|existential|extinction|doom|alignment|aligned|catastroph\w*|threats?|danger\w*|regulat\w*|bills?|laws?|acts?|ban|pause|misuse|weapons?|bio\w*|cyber\w*|security|control|oversight|treaty|accord|governance)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A title must name AI and also a risk or policy term. "OpenAI safety bill passes" qualifies;
    /// "AI art contest opens" does not.
    /// </summary>
    public static bool IsRelevant(string title) => AiTerm.IsMatch(title) && RiskTerm.IsMatch(title);

    private static async Task<List<Headline>> NewsletterAsync(string name, string url, DateTimeOffset now, IDictionary<string, string> etags, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // A cached ETag makes the request conditional, so an unchanged feed costs only a 304 with
        // no body.
        if (etags.TryGetValue(url, out var tag)) req.Headers.TryAddWithoutValidation("If-None-Match", tag);
        using var resp = await Http.SendAsync(req, ct);
        // A 304 yields no headlines from this feed for this round, even if its earlier items are
        // still recent.
        if (resp.StatusCode == HttpStatusCode.NotModified) return new List<Headline>();
        resp.EnsureSuccessStatusCode();
        var xml = await resp.Content.ReadAsStringAsync(ct);
        var doc = XDocument.Parse(xml);
        // Store the ETag only after a successful status and a body that parsed, so an error page
        // or a broken body never becomes the validator for the next request.
        if (resp.Headers.ETag is { } e) etags[url] = e.ToString();
        var list = new List<Headline>();
        foreach (var item in doc.Descendants("item"))
        {
            var title = CleanTitle((string?)item.Element("title"));
            var link = (string?)item.Element("link") ?? "";
            if (title.Length < 8 || !link.StartsWith("http")) continue;
            // If pubDate is missing or unparsable, date stays at its default minimum, so the item
            // fails the 14-day check below and is dropped.
            DateTimeOffset.TryParse((string?)item.Element("pubDate"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var date);
            if (date < now.AddDays(-14)) continue;
            list.Add(new Headline { Title = title, Url = link, Domain = name, Date = date, Via = name });
        }
        return list;
    }

    private static async Task<List<Headline>> GdeltAsync(CancellationToken ct)
    {
        const string q = "(\"AI safety\" OR \"AI risk\" OR \"existential risk\" OR superintelligence OR \"AI extinction\" OR \"frontier AI\") sourcelang:english";
        var url = "https://api.gdeltproject.org/api/v2/doc/doc?query=" + Uri.EscapeDataString(q)
                  + "&mode=artlist&maxrecords=25&format=json&timespan=1d&sort=hybridrel";
        var body = await Http.GetStringAsync(url, ct);
        // GDELT can answer a refused query with plain text instead of JSON. Its first 120
        // characters become the exception message, which Bounded logs as the skip reason.
        if (!body.TrimStart().StartsWith('{'))
            throw new InvalidOperationException(body.Length > 120 ? body[..120] : body);
        using var json = JsonDocument.Parse(body);
        var list = new List<Headline>();
        if (!json.RootElement.TryGetProperty("articles", out var arts)) return list;
        foreach (var a in arts.EnumerateArray())
        {
            var title = CleanTitle(a.GetProperty("title").GetString());
            var link = a.GetProperty("url").GetString();
            if (title.Length < 12 || link == null || !link.StartsWith("http")) continue;
            // A seendate that fails to parse leaves the minimum date, but the item is still added.
            // Diverse's newest-first ordering then places it last.
            DateTimeOffset.TryParseExact(a.GetProperty("seendate").GetString(), "yyyyMMdd'T'HHmmss'Z'",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date);
            list.Add(new Headline { Title = title, Url = link, Domain = a.GetProperty("domain").GetString() ?? "", Date = date, Via = "GDELT" });
        }
        return list;
    }

    private static async Task<List<Headline>> HackerNewsAsync(DateTimeOffset now, CancellationToken ct)
    {
        // The cutoff is a Unix timestamp seven days back. Together with points>40, it limits hits
        // to recent stories that already have some votes.
        var since = now.AddDays(-7).ToUnixTimeSeconds();
        string[] queries = { "AI safety", "AI risk", "superintelligence", "AI extinction" };
        // All four queries run in parallel. The same story can come back from several of them, and
        // such repeats are merged later by SameStory.
        var results = await Task.WhenAll(queries.Select(q =>
            Http.GetStringAsync("https://hn.algolia.com/api/v1/search_by_date?tags=story&hitsPerPage=20&query="
                                + Uri.EscapeDataString(q) + "&numericFilters=" + Uri.EscapeDataString($"points>40,created_at_i>{since}"), ct)));
        var list = new List<Headline>();
        foreach (var body in results)
        {
            using var json = JsonDocument.Parse(body);
            foreach (var item in json.RootElement.GetProperty("hits").EnumerateArray())
            {
                var title = CleanTitle(item.TryGetProperty("title", out var t) ? t.GetString() : null);
                if (title.Length < 12) continue;
                var objectId = item.GetProperty("objectID").GetString()!;
                // Stories without an http(s) url, such as text posts, link to their Hacker News
                // discussion page built from objectID.
                var link = item.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String && u.GetString()!.StartsWith("http")
                    ? u.GetString()!
                    : "https://news.ycombinator.com/item?id=" + objectId;
                list.Add(new Headline
                {
                    Title = title, Url = link,
                    Domain = Uri.TryCreate(link, UriKind.Absolute, out var lu) ? lu.Host.Replace("www.", "") : "",
                    Date = DateTimeOffset.FromUnixTimeSeconds(item.GetProperty("created_at_i").GetInt64()),
                    Via = "Hacker News",
                    Points = item.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Number ? pts.GetInt32() : 0,
                });
            }
        }
        return list;
    }

    private static string CleanTitle(string? t)
    {
        // Null, empty and whitespace-only titles become "", which every caller's minimum-length
        // check then rejects.
        if (string.IsNullOrWhiteSpace(t)) return "";
        t = WebUtility.HtmlDecode(t).Replace('\uFFFD', '\''); // replacement character → apostrophe
        // Example: "Hello ,  world !" first becomes "Hello,  world!", then the next line turns it
        // into "Hello, world!".
        t = Regex.Replace(t, @"\s+([,.:;!?])", "$1");             // no space before punctuation
        return Regex.Replace(t, @"\s+", " ").Trim();
    }
}
