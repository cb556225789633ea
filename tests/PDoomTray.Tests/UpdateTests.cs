/*
 * Runs Engine's update and review jobs against the local sources server that TestEnv starts, then
 * checks the resulting state through Engine.Read or Store.LoadState. Most tests begin with
 * FirstUpdate and then change the sources: a newer revision with edited rows, a stopped or silent
 * server, a feed whose body breaks off, or a shortened table. Tests that replace the sources
 * restart them in a finally block, because the server and its port are shared by every test.
 */
using PDoomTray.Core;

namespace PDoomTray.Tests;

/// <summary>The update job against the local stand-in for the public sources.</summary>
public class UpdateTests
{
    /// <summary>
    /// This must match the sample revision's row text exactly, or String.Replace removes nothing
    /// and no Removed event for Tomas Reyes appears.
    /// </summary>
    const string ReyesRow = "\n|-\n| {{Sortname|Tomas|Reyes}}\n| Keynote\n| 2%\n| 12 March 2024\n| CEO of an AI company";

    /// <summary>
    /// Restores the data folder and the sample sources, then runs a manual update that has to
    /// succeed. The returned engine carries that state into the test's next run.
    /// </summary>
    static async Task<Engine> FirstUpdate()
    {
        TestEnv.Reset();
        TestEnv.ResetSources();
        var engine = new Engine();
        Assert.True(await engine.RunAsync(JobKind.Update, "manual"));
        return engine;
    }

    [Fact]
    public async Task UpdatePoolsTheTableAndKeepsTheHeadlines()
    {
        await FirstUpdate();

        var s = Store.LoadState();
        Assert.Null(s.LastError);
        Assert.Equal(1000001, s.WikiRevisionId);
        var wiki = s.Sources.Where(x => x.Origin == "wikipedia").ToList();
        Assert.Equal(19, wiki.Count);
        Assert.All(wiki, x => Assert.Equal("active", x.Status));
        // Every source but the ">0%" statement counts.
        Assert.Equal(21, s.Latest!.Contributions.Count);
        Assert.Contains("18 published estimates from individuals and 3 large studies", s.Latest.Summary[0]);
        Assert.Contains("; 1 more aren't usable numbers and aren't counted. ", s.Latest.ConfidenceNote);
        Assert.Empty(s.Events);
        // The first update already fills in more than 12 reconstructed history points.
        Assert.True(s.History.Count(h => h.Reconstructed) > 12);
        Assert.Equal("manual", s.History[^1].Trigger);
        Assert.Equal(s.Latest.Value, s.History[^1].Value);

        Assert.Equal(["AI Safety Newsletter", "GDELT", "Hacker News", "Import AI", "Transformer"],
            s.Headlines.Select(h => h.Via).Distinct().Order());
        // A feed item older than 14 days is left out; an Ask HN post links to its discussion.
        Assert.DoesNotContain(s.Headlines, h => h.Title == "A look back at last month's model releases");
        Assert.StartsWith("https://news.ycombinator.com/item?id=", s.Headlines.Single(h => h.Title.StartsWith("Ask HN")).Url);
    }

    [Fact]
    public async Task ALaterRevisionLogsItsChangesAndTheReviewEndsProbation()
    {
        var engine = await FirstUpdate();
        // This revision is dated two days back. It raises Mira Castell's 22% to 45%, drops the
        // Reyes row and adds an Ines Varga row before the table's closing "|}". Replace changes
        // every "| 22%", so the single Revised event shows the sample holds just one.
        TestEnv.AddRevision(1000002, DateTimeOffset.UtcNow.AddDays(-2), TestEnv.SampleRevision
            .Replace("| 22%", "| 45%")
            .Replace(ReyesRow, "")
            .Replace("\n|}", "\n|-\n| {{Sortname|Ines|Varga}}\n| Interview\n| 70%\n| 2026\n| AI researcher\n|}"));

        Assert.True(await engine.RunAsync(JobKind.Update, "manual"));

        var events = engine.Read(s => s.Events.ToList());
        // Sorting with Order makes the order in which the events were logged irrelevant.
        Assert.Equal(["New estimate: Ines Varga, 70%", "Removed: Tomas Reyes (2%)", "Revised: Mira Castell, 22% → 45%"],
            events.Select(e => e.Title).Order());
        // Each change moved the number up, by how much the pool moved without it.
        Assert.All(events, e => Assert.True(e.ImpactPts > 0 && e.Direction == 1 && e.Magnitude is "minor" or "moderate" or "major"));
        var (varga, halved) = engine.Read(s => (s.Sources.Single(x => x.Name == "Ines Varga"),
            s.Latest!.Contributions.Single(c => c.Name == "Ines Varga")));
        Assert.Equal("probation", varga.Status);
        // Probation runs 28 days from this update, not from the revision's date two days earlier.
        // The lower bound leaves room for the time the test itself takes.
        Assert.InRange(varga.ProbationUntil!.Value, DateTimeOffset.Now.AddDays(27.9), DateTimeOffset.Now.AddDays(28));
        Assert.True(halved.Probation);
        Assert.Equal("retired", engine.Read(s => s.Sources.Single(x => x.Name == "Tomas Reyes").Status));

        // Four weeks on (the stored probation end moved back), the review counts it in full.
        var state = Store.LoadState();
        state.Sources.Single(x => x.Name == "Ines Varga").ProbationUntil = DateTimeOffset.Now.AddMinutes(-1);
        Store.SaveState(state);
        var later = new Engine();
        Assert.True(await later.RunAsync(JobKind.Review, "manual"));

        var (status, full, ended, summary) = later.Read(s => (s.Sources.Single(x => x.Name == "Ines Varga").Status,
            s.Latest!.Contributions.Single(c => c.Name == "Ines Varga"), s.Events[^1], s.LastReviewSummary));
        Assert.Equal("active", status);
        Assert.False(full.Probation);
        // Leaving probation doubles the effective weight, which is compared to 6 decimal places.
        Assert.Equal(2 * halved.EffectiveWeight, full.EffectiveWeight, 6);
        Assert.Equal("probation-ended", ended.Kind);
        Assert.Equal("Now counts in full: Ines Varga (70%)", ended.Title);
        // The counts come from the earlier update's events: Varga new, Castell revised, Reyes
        // removed.
        Assert.StartsWith("This week: 1 new, 1 revised and 1 removed estimates; 1 source finished probation.", summary);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)] // the sources accept the connection and never answer, until the requests time out
    public async Task WithWikipediaUnreachableTheUpdateStillPools(bool silent)
    {
        var engine = await FirstUpdate();
        var points = engine.Read(s => s.History.Count);

        // When silent, a bare listener on the same port accepts connections and never replies, so
        // requests end by timeout. Otherwise the server is stopped and connections fail.
        // StartSources in the finally block brings the server back on that port.
        if (silent) TestEnv.ReplaceSources(); else TestEnv.StopSources();
        try { Assert.False(await engine.RunAsync(JobKind.Update, "manual")); }
        finally { TestEnv.StartSources(); }

        var (error, latest, after) = engine.Read(s => (s.LastError, s.Latest, s.History.Count));
        Assert.Equal("Couldn't reach Wikipedia, so this update used the last known estimates.", error);
        Assert.Equal(21, latest!.Contributions.Count);
        // The failed run still pools the last known 21 estimates and adds one history point.
        Assert.Equal(points + 1, after);
    }

    [Fact]
    public async Task AFeedThatCouldNotBeReadIsFetchedInFullNextTime()
    {
        const string feed = "https://www.transformernews.ai/feed";
        // Takes the ETag the Transformer feed returned on the first update, then empties the data
        // folder before creating a new Engine.
        var etag = (await FirstUpdate()).Read(s => s.FeedETags[feed]);
        TestEnv.Reset();
        var engine = new Engine();

        // The feed answers with the ETag of its current items, but the body breaks off.
        TestEnv.ReplaceSources("/www.transformernews.ai/feed",
            $"HTTP/1.1 200 OK\r\nETag: {etag}\r\nContent-Type: application/rss+xml\r\nConnection: close\r\n\r\n<rss><channel><item>");
        // Every other path has its connection closed, so this run fails. The next run against the
        // restored server must still yield Transformer headlines, which shows the ETag from the
        // broken reply didn't stop a full fetch.
        try { Assert.False(await engine.RunAsync(JobKind.Update, "manual")); }
        finally { TestEnv.StartSources(); }
        Assert.True(await engine.RunAsync(JobKind.Update, "manual"));

        Assert.Contains(engine.Read(s => s.Headlines.ToList()), h => h.Via == "Transformer");
    }

    [Fact]
    public async Task ATableOfFewerThan15RowsKeepsThePreviousEstimates()
    {
        var engine = await FirstUpdate();
        // Splitting on the row separator gives the text before the first row, then one piece per
        // row. Taking 11 pieces keeps 10 rows, the count the error names, and "\n|}" closes the
        // cut table.
        var rows = TestEnv.SampleRevision.Split("\n|-");
        TestEnv.AddRevision(1000002, DateTimeOffset.UtcNow.AddDays(-2), string.Join("\n|-", rows.Take(11)) + "\n|}");

        Assert.False(await engine.RunAsync(JobKind.Update, "manual"));

        // The rejected revision isn't recorded, and all 21 previous sources still count.
        var (error, revision, counted) = engine.Read(s => (s.LastError, s.WikiRevisionId, s.Sources.Count(x => x.Counts)));
        Assert.Equal("Wikipedia's table looked incomplete (10 rows), so the previous estimates were kept.", error);
        Assert.Equal(1000001, revision);
        Assert.Equal(21, counted);
    }
}
