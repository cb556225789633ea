/*
 * Checks how Rules scores a source from its role and latest estimate and derives its weight.
 * Checks how Rules.FlagFromNote flags estimates from their note text. Checks how Aggregator
 * decays, weights and pools estimates in log-odds. Checks how PublicData matches, picks and
 * filters headlines.
 */
using PDoomTray.Core;

namespace PDoomTray.Tests;

public class RulesTests
{
    /// <summary>
    /// The parse, note-flagging and scoring steps run in the same order the app needs. Rules.Apply
    /// must see the flags FlagFromNote adds, or a conditional note would not lower methodology.
    /// </summary>
    static Source Person(string role, string display = "10%", string? note = null)
    {
        var parsed = ValueParser.Parse(display);
        var e = new Estimate { Display = display, Pct = parsed.Pct, Shape = parsed.Shape, Flags = parsed.Flags, Note = note };
        Rules.FlagFromNote(e);
        var s = new Source { Id = "x", Name = "X", Role = role, Origin = "wikipedia" };
        s.Estimates.Add(e);
        Rules.Apply(s);
        return s;
    }

    [Fact]
    public void AnAiLabLeaderScoresAsSuchAndLosesIndependence()
    {
        var s = Person("CEO of OpenAI");
        Assert.Equal(7, s.Expertise);
        Assert.Equal(4, s.Independence);
        Assert.Contains("Leads an AI company: incentive to understate risk (independence 4/10)", s.Reasons);
    }

    [Fact]
    public void FormerRolesDontCount()
    {
        // With "Former", the AI-company match is dropped. Expertise falls to 3 and independence
        // stays at 7, against 7 and 4 for a sitting CEO.
        var s = Person("Former CEO of OpenAI, journalist");
        Assert.Equal(3, s.Expertise);
        Assert.Equal(7, s.Independence);
    }

    [Fact]
    public void TheWeightCombinesTheFourScores()
    {
        // Expertise 8, track 3, methodology 6, independence 7.
        var s = Person("AI researcher");
        Assert.Equal(0.565, s.Weight);
        Assert.True(s.Counts);
    }

    [Fact]
    public void AStatementWithNoNumberIsNotCounted()
    {
        // ">0%" parses to a null Pct, since a bound under 1% says nothing. Counts needs a non-null
        // latest Pct, so the source is scored but left out of the pool.
        var s = Person("AI researcher", ">0%");
        Assert.Equal(0, s.Methodology);
        Assert.Contains("No usable number (not counted)", s.Reasons);
        Assert.False(s.Counts);
    }

    [Fact]
    public void HedgesLowerTheMethodologyScore()
    {
        // Range -1, approximate -0.5, conditional -2 from a base of 6.
        var s = Person("AI researcher", "c. 10-20%", "If superintelligence is built soon.");
        // The range and approximate flags come from ValueParser, and the conditional flag comes
        // from FlagFromNote reading the note.
        Assert.Equal(2.5, s.Methodology);
    }

    [Fact]
    public void AggregatesKeepTheirScoresAndCountFourfold()
    {
        // A study arrives with its own scores, and Apply keeps them instead of deriving them from
        // a role.
        var s = new Source { Kind = "tournament", Expertise = 6, TrackRecord = 9, Methodology = 9, Independence = 8 };
        s.Estimates.Add(new Estimate { Display = "1%", Pct = 1, Shape = "point" });
        Rules.Apply(s);
        Assert.Equal(6, s.Expertise);
        Assert.Equal(9, s.TrackRecord);
        Assert.StartsWith("Scored forecasting tournament: counts as 4", s.Reasons[0]);
        Assert.True(s.IsAggregate);
    }

    /// <summary>
    /// A 20-year horizon or a "by 2040" deadline is flagged as another horizon, but 50 years is
    /// not. "by 2035 standards" is not read as a deadline. "If" and "Given" mark a condition.
    /// </summary>
    [Theory]
    [InlineData("If AGI arrives, odds of extinction are high.", "conditional")]
    [InlineData("Given current trends, we are doomed.", "conditional")]
    [InlineData("Risk of extinction within 20 years.", "other-horizon")]
    [InlineData("Said in 2024. Doom by 2040 is likely.", "other-horizon")]
    [InlineData("Risk of extinction within 50 years.", "")]
    [InlineData("Interview on a podcast by 2035 standards. Doom eventually.", "")]
    public void NotesFlagConditionsAndShortHorizons(string note, string flags)
    {
        var e = new Estimate { Note = note };
        Rules.FlagFromNote(e);
        Assert.Equal(flags, string.Join(",", e.Flags));
    }
}

public class AggregatorTests
{
    /// <summary>
    /// A fixed clock keeps the decay checks below exact between runs.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    // A statement dated after now counts as brand new, with no recency decay.
    static readonly DateOnly Fresh = new(2026, 6, 2);

    /// <summary>
    /// The id is built from the percent, so each input in a test needs a different pct. "s10" then
    /// names the 10% input.
    /// </summary>
    static Aggregator.Input In(double pct, double weight, DateOnly? date = null, bool probation = false, string kind = "person")
    {
        var s = new Source { Id = $"s{pct}", Name = $"S{pct}", Kind = kind, Weight = weight };
        var e = new Estimate { Display = $"{pct}%", Pct = pct, StatementDate = date ?? Fresh };
        s.Estimates.Add(e);
        return new Aggregator.Input(s, e, probation);
    }

    [Fact]
    public void WeightsDecayWithAgeAndHalveOnProbation()
    {
        // A fresh statement keeps its full weight of 1, and one six years old keeps a quarter.
        Assert.Equal(1, Aggregator.EffectiveWeight(In(5, 1), Now));
        var sixYears = DateOnly.FromDateTime(Now.UtcDateTime.AddDays(-6 * 365.25));
        Assert.Equal(0.25, Aggregator.EffectiveWeight(In(5, 1, sixYears), Now), 3);
        // A statement more than 26 years old still keeps 0.2, not decaying any further.
        Assert.Equal(0.2, Aggregator.EffectiveWeight(In(5, 1, new DateOnly(2000, 1, 1)), Now));
        Assert.Equal(0.5, Aggregator.EffectiveWeight(In(5, 1, probation: true), Now));
        // A survey on probation gives 1 × 4 × 0.5 = 2: fourfold as an aggregate, then halved for
        // probation.
        Assert.Equal(2, Aggregator.EffectiveWeight(In(5, 1, probation: true, kind: "survey"), Now));
        var undated = In(5, 1);
        undated.Estimate.StatementDate = null;
        // An undated statement counts at half weight.
        Assert.Equal(0.5, Aggregator.EffectiveWeight(undated, Now), 6);
    }

    [Fact]
    public void PoolsInLogOddsWithWeightedQuartiles()
    {
        // The weights 2, 1 and 1 total 4, so the 10% source's share is 2/4 = 0.5. The mean logit
        // is (-4.595 - 2.944 - 2 × 2.197) / 4 = -2.983, giving about 4.82%. Cumulative weight
        // reaches 0.25 at 1% and passes 0.75 only at 10%, hence Low 1 and High 10.
        var r = Aggregator.Compute([In(10, 2), In(1, 1), In(5, 1)], Now)!;

        var mean = (ValueParser.Logit(.01) + ValueParser.Logit(.05) + 2 * ValueParser.Logit(.10)) / 4;
        Assert.Equal(ValueParser.Sigmoid(mean) * 100, r.Value, 9);
        Assert.Equal(1, r.Low);
        Assert.Equal(10, r.High);
        Assert.Equal("s10", r.Contributions[0].SourceId);
        Assert.Equal(0.5, r.Contributions[0].Share);
        Assert.Equal(0, r.Contributions.Sum(c => c.Pull), 9);
    }

    [Fact]
    public void NothingToPoolGivesNull()
    {
        // An estimate with a null Pct and a source of zero weight are both left out. With nothing
        // left to pool, Compute returns null rather than a zero value.
        Assert.Null(Aggregator.Compute([], Now));
        var none = In(5, 1);
        none.Estimate.Pct = null;
        Assert.Null(Aggregator.Compute([none, In(5, 0)], Now));
    }
}

public class HeadlineTests
{
    /// <summary>
    /// Each distinct title gets its own URL within a run. Dates are set relative to the current
    /// clock, so hoursAgo fixes the order from newest to oldest.
    /// </summary>
    static Headline H(string title, string via, int hoursAgo) =>
        new() { Title = title, Via = via, Url = "https://example.org/" + title.GetHashCode(), Date = DateTimeOffset.Now.AddHours(-hoursAgo) };

    [Fact]
    public void SameStoryNeedsThreeSharedWordsAndEnoughOverlap()
    {
        // The first pair shares OpenAI, safety, team, resigns and priorities, so they match. The
        // second pair shares only two words.
        Assert.True(PublicData.SameStory("OpenAI safety team resigns over priorities",
                                         "Report: OpenAI's safety team resigns, citing priorities at the lab"));
        Assert.False(PublicData.SameStory("OpenAI safety update", "OpenAI safety bill passes the senate"));
        // Identical titles made only of words such as "the", "and" and "for" are not the same
        // story, so those words do not count toward the three.
        Assert.False(PublicData.SameStory("The and for", "The and for"));
    }

    [Fact]
    public void DiverseCapsEachSourceAndKeepsTheNewest()
    {
        var items = new[]
        {
            H("Senate passes frontier model bill", "Hacker News", 1),
            H("Lab publishes alignment roadmap", "Hacker News", 2),
            H("Older story about compute governance", "Hacker News", 3),
            H("Senate passes the frontier model bill today", "GDELT", 4),
            H("Treaty talks on superintelligence begin", "GDELT", 5),
        };

        // Hacker News is capped at two, so its 3-hour story is dropped. The GDELT Senate story
        // repeats the newest one and is skipped. That leaves the treaty story, with the picks
        // newest first.
        var picked = PublicData.Diverse(items, n: 3, perSource: 2);

        Assert.Equal(["Senate passes frontier model bill", "Lab publishes alignment roadmap", "Treaty talks on superintelligence begin"],
            picked.Select(h => h.Title));
    }

    [Theory]
    [InlineData("AI safety bill passes", true)]
    [InlineData("Anthropic warns of extinction risk", true)]
    [InlineData("New AI model tops benchmarks", false)]
    [InlineData("Bridge safety inspection due", false)]
    public void RelevantTitlesNeedAnAiTermAndARiskTerm(string title, bool relevant)
    {
        // "Bridge safety" has a risk word but no AI term, and "New AI model" has an AI term but no
        // risk word. Anthropic counts as an AI term.
        Assert.Equal(relevant, PublicData.IsRelevant(title));
    }
}
