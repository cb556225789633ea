/*
 * Turns the app state and a pooled result into a plain-language Assessment. Build takes the
 * counted estimates from Aggregator.Inputs and writes up to three summary paragraphs: a headline
 * with the spread, a week-on-week change sentence, and the top three contributors. It also lists
 * the sources pulling the value up or down, split by the sign of each contribution's Pull, and
 * adds a confidence note that counts ranges, bounds and hedged estimates. ChangeSentence compares
 * the current value with the last measured history point at least a week old, then names the past
 * week's events.
 */
namespace PDoomTray.Core;

/// <summary>
/// Plain-language description of where the number stands and what moved it.
/// Everything here is generated from the same estimates the pool uses, so it
/// can never drift out of step with the number.
/// </summary>
public static class Summary
{
    public static Assessment Build(AppState state, Aggregator.Result r, DateTimeOffset now)
    {
        List<Aggregator.Input> all = Aggregator.Inputs(state);
        int people = all.Count(i => !i.Source.IsAggregate);
        int studies = all.Count(i => i.Source.IsAggregate);
        // First needs at least one input. OrderBy is stable, so when estimates tie, the earliest
        // one in the input list is named.
        Aggregator.Input lowest = all.OrderBy(i => i.Estimate.Pct).First();
        Aggregator.Input highest = all.OrderByDescending(i => i.Estimate.Pct).First();

        var para = new List<string>
        {
            $"The pooled estimate is {r.Value:0.0}%, combining {people} published estimates from individuals and {studies} large " +
            $"{(studies == 1 ? "study" : "studies")}. Opinion is spread widely: the middle half of the weighted estimates runs from " +
            $"{Pct(r.Low)} to {Pct(r.High)}, and individual figures range from {lowest.Estimate.Display} ({lowest.Source.Name}) " +
            $"to {highest.Estimate.Display} ({highest.Source.Name}).",

            ChangeSentence(state, r, now),
        };

        // Name the handful of sources doing most of the work, drawn from the same list the
        // breakdown shows. Saying so here means nobody has to dig for what the number rests on.
        List<string> drivers = r.Contributions.Take(3).Select(c => c.Name).ToList();
        // With fewer than three contributions, the drivers sentence is left out entirely.
        if (drivers.Count == 3)
            para.Add($"Carrying the most weight right now: {drivers[0]}, {drivers[1]} and {drivers[2]}. " +
                     "Large studies count most because they pool many people's judgment; among individuals, the rules favour " +
                     "AI expertise, specific numbers and independence from AI companies.");

        // An estimate flagged both conditional and other-horizon still counts once here.
        int hedged = all.Count(i => i.Estimate.Flags.Intersect(new[] { "conditional", "other-horizon" }).Any());
        int ranges = all.Count(i => i.Estimate.Shape == "range");
        int bounds = all.Count(i => i.Estimate.Flags.Contains("bound"));
        // This counts sources rather than inputs: non-retired ones whose latest estimate has no
        // number. The clause only appears in the note when the count is above zero.
        int unquantified = state.Sources.Count(s => s.Status != "retired" && s.Latest is { Pct: null });

        return new Assessment
        {
            Time = now,
            Value = r.Value,
            Low = r.Low,
            High = r.High,
            Summary = para,
            PullingUp = r.Contributions.Where(c => c.Pull > 0).OrderByDescending(c => c.Pull).Take(4).Select(c => $"{c.Name} ({c.Display})").ToList(),
            PullingDown = r.Contributions.Where(c => c.Pull < 0).OrderBy(c => c.Pull).Take(4).Select(c => $"{c.Name} ({c.Display})").ToList(),
            ConfidenceNote =
                $"Of the {all.Count} estimates counted, {ranges} are ranges, {bounds} are only bounds, and {hedged} are conditional " +
                $"or use a different time horizon" + (unquantified > 0 ? $"; {unquantified} more aren't usable numbers and aren't counted" : "")
                + ". Treat this as a summary of stated opinion, not a forecast.",
            Contributions = r.Contributions,
        };
    }

    /// <summary>What happened over the past week, or since tracking began.</summary>
    static string ChangeSentence(AppState state, Aggregator.Result r, DateTimeOffset now)
    {
        // The most recent measured point that predates the past week.
        HistoryPoint? before = state.History.Where(h => !h.Reconstructed).ToList().LastOrDefault(h => h.Time <= now.AddDays(-7));
        // Events are ranked by size regardless of direction, so a −3 event comes before a +2.
        List<DoomEvent> recent = state.Events.Where(e => e.Date > now.AddDays(-7)).OrderByDescending(e => Math.Abs(e.ImpactPts)).ToList();

        // A null here means no non-reconstructed point is at least seven days old.
        if (before is null)
            return recent.Count > 0
                ? $"Most recent change: {recent[0].Title} ({Signed(recent[0].ImpactPts)} points)."
                : "Tracking has just started, so there's no week-on-week change yet. The chart before today is reconstructed from the dates each estimate was stated.";

        double moved = r.Value - before.Value;
        // The 0.05 cut matches the 0.0 format: a 0.04 move would print as 0.0, so it is reported
        // as barely moved.
        if (recent.Count == 0)
            return Math.Abs(moved) < 0.05
                ? "It has barely moved over the past week: no tracked source published a new or revised estimate."
                : $"It drifted {Signed(moved)} points over the past week with no new estimates, because older statements gradually count for less.";

        DoomEvent top = recent[0];
        // A move of exactly zero reads "up". With three recent events, the tail reads ", plus 2
        // smaller changes".
        return $"It is {(moved >= 0 ? "up" : "down")} {Math.Abs(moved):0.0} points from a week ago. The biggest change: {top.Title} " +
               $"({Signed(top.ImpactPts)} points)" + (recent.Count > 1 ? $", plus {recent.Count - 1} smaller {(recent.Count == 2 ? "change" : "changes")}" : "") + ".";
    }

    /// <summary>
    /// Small values keep two decimals and larger ones keep one: Pct(0.25) gives "0.25%" and
    /// Pct(12.34) gives "12.3%".
    /// </summary>
    static string Pct(double v) => v < 1 ? $"{v:0.##}%" : $"{v:0.#}%";
    /// <summary>
    /// Negative values use the Unicode minus sign. Signed(2) gives "+2.0" and Signed(-1.25) gives
    /// "−1.25".
    /// </summary>
    static string Signed(double v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.0#");
}
