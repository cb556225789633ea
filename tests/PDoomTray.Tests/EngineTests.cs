/*
 * Runs one manual weekly review on a fresh engine and checks the pooled result, the single
 * "review" history point and the review summary. With no individual estimates in play, only the
 * three curated studies are pooled. It then builds a second Engine to show that all of this was
 * saved and reads back unchanged.
 */
using PDoomTray.Core;

namespace PDoomTray.Tests;

public class EngineTests
{
    [Fact]
    public async Task WeeklyReviewPoolsTheCuratedStudiesAndKeepsThem()
    {
        TestEnv.Reset();
        var engine = new Engine();

        // RunAsync returns true on success. The null LastError checked below shows that no step
        // recorded a failure either.
        Assert.True(await engine.RunAsync(JobKind.Review, "manual"));

        var (latest, history, summary, error) = engine.Read(s => (s.Latest, s.History.ToList(), s.LastReviewSummary, s.LastError));
        Assert.Null(error);
        Assert.NotNull(latest);
        Assert.Equal(["ai-researcher-survey-2023", "xpt-domain-experts", "xpt-superforecasters"],
            latest.Contributions.Select(c => c.SourceId).Order());
        Assert.InRange(latest.Value, 0.38, 5);
        // The summary's first line counts people and studies separately: here zero individuals and
        // the three curated studies.
        Assert.Contains("0 published estimates from individuals and 3 large studies", latest.Summary[0]);
        var point = Assert.Single(history);
        Assert.Equal("review", point.Trigger);
        Assert.Equal(latest.Value, point.Value);
        Assert.StartsWith("This week: 0 new, 0 revised and 0 removed estimates; 0 sources finished probation.", summary);

        // A new start reads the same state back from state.json.
        var again = new Engine();
        // The same value, summary and history point, and the three sources, come back through a
        // new Engine. So the review state reached state.json rather than living only in memory.
        Assert.Equal(latest.Value, again.Read(s => s.Latest!.Value));
        Assert.Equal(summary, again.Read(s => s.LastReviewSummary));
        Assert.Single(again.Read(s => s.History.ToList()));
        Assert.Equal(3, again.Read(s => s.Sources.Count));
    }
}
