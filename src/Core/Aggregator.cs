namespace PDoomTray.Core;

/// <summary>The headline, computed appropriately.</summary>
/// <remarks>
/// Precision-weighted pooling in logit space: weight = reputability × recency, and each source's
/// log-odds is combined as a weighted average, then mapped back through the sigmoid.
///
/// The weighting is deliberately simple rather than clever, so anyone can reproduce the headline by
/// hand from the recorded figures:
///
/// - Reputability is the source's <c>Weight</c>.
/// - Recency halves every 3 years, with a floor so nothing is discarded outright. Undated entries
///   count as three years old — unknown is not the same as fresh.
/// - <b>Provisional sources</b> (status "probation") count half, which makes the rule visible in the
///   weight itself rather than hiding it behind a flag.
/// - <b>Aggregate surveys</b> already count many individual respondents, so they are weighted as
///   four ordinary source units instead of a single opinion.
/// - Only the latest statement counts from each source.
/// - Bands show where most of the <i>weight</i> sits, not 50% of the number of entries.
/// </remarks>
public static class Aggregator
{
    public const double RecencyHalfLifeYears = 3;
    public const double RecencyFloor = 0.2;
    /// <summary>Probation sources count at half weight.</summary>
    public const double ProbationFactor = 0.5;
    /// <summary>Age assigned to an undated entry. Unknown is not the same as fresh.</summary>
    public const double UndatedAgeYears = 3;

    /// <summary>Sources that currently count toward the headline, each with its latest estimate.</summary>
    public static List<Input> Inputs(AppState state) =>
        state.Sources.Where(s => s.Counts).Select(s => new Input(s, s.Latest, s.Status == "probation")).ToList();

    /// <summary>
    /// Sources as they stood at <paramref name="at"/>: each one contributes the latest dated estimate
    /// on or before that day, and sources with nothing by then are left out.
    /// </summary>
    public static List<Input> InputsAsOf(AppState state, DateTimeOffset at)
    {
        var day = DateOnly.FromDateTime(at.Date);
        var inputs = new List<Input>();
        foreach (var s in state.Sources.Where(s => s.Counts))
        {
            // Takes the last matching entry in list order, and ignores undated or non-numeric
            // estimates. Historical inputs are never marked as probation.
            var e = s.Estimates.LastOrDefault(e => e.Pct is not null && e.StatementDate is { } d && d <= day);
            if (e is not null) inputs.Add(new Input(s, e, false));
        }
        return inputs;
    }

    /// <summary>
    /// Compute the aggregate. <paramref name="inputs"/> are the counting sources and their estimates.
    /// </summary>
    public static Result? Compute(IReadOnlyList<Input> inputs, DateTimeOffset now)
    {
        var keep = new List<(Input Source, double W, double Logit)>();
        foreach (var i in inputs)
        {
            // Inputs with zero or negative weight, or with no numeric percentage, are dropped. If
            // nothing is left, the result is null rather than a figure.
            var w = EffectiveWeight(i, now);
            if (w <= 0 || i.Estimate.Pct is not { } pct) continue;
            keep.Add((i, w, ValueParser.Logit(pct / 100.0)));
        }
        if (keep.Count == 0) return null;
        var sumW = keep.Sum(r => r.W);
        var mean = keep.Sum(r => r.W * r.Logit) / sumW;

        // Weighted spread: the interval covers the middle half of the WEIGHT — what actually pulls the number.
        var sorted = keep.OrderBy(r => r.Source.Estimate.Pct).ToList();
        // Each Pull is a source's weighted share of its distance from the mean in logit space, so
        // all the Pulls together sum to zero.
        var contributions = keep.Select(r => new Contribution
            {
                SourceId = r.Source.Source.Id, Name = r.Source.Source.Name, Kind = r.Source.Source.Kind,
                Display = r.Source.Estimate.Display!, Pct = r.Source.Estimate.Pct!.Value, Date = r.Source.Estimate.StatementDate,
                Reputability = r.Source.Source.Weight, EffectiveWeight = r.W, Share = r.W / sumW,
                Pull = r.W * (r.Logit - mean) / sumW, Probation = r.Source.Probation,
            })
            .OrderByDescending(c => c.Share).ToList();

        return new Result(ValueParser.Sigmoid(mean) * 100, Quantile(sorted, 0.25, sumW), Quantile(sorted, 0.75, sumW), contributions);
    }

    /// <summary>Reputability × recency, halved for probation and quadrupled for aggregate surveys.</summary>
    public static double EffectiveWeight(Input i, DateTimeOffset now)
    {
        // Age is measured in 365.25-day years from midnight of the statement day and clamped at
        // zero. A future-dated estimate therefore counts as brand new.
        var ageYears = i.Estimate.StatementDate is { } d
            ? Math.Max(0, (now.UtcDateTime - d.ToDateTime(TimeOnly.MinValue)).TotalDays / 365.25)
            : UndatedAgeYears;
        // Each half-life halves the weight, so 3 years gives 0.5 and 6 years gives 0.25. The 0.2
        // floor takes over after about 7 years, and an undated entry gets 0.5.
        var decay = Math.Max(RecencyFloor, Math.Pow(0.5, ageYears / RecencyHalfLifeYears));
        var w = i.Source.Weight * decay;
        if (i.Probation) w *= ProbationFactor;
        if (i.Source.IsAggregate) w *= Rules.AggregateFactor;
        return w;
    }

    /// <summary>
    /// Walks the inputs in ascending Pct order and returns the first Pct where the running weight
    /// reaches q × total. For example, weights 1, 1, 2 at 1%, 5%, 10% give a target of 1 for q =
    /// 0.25, which lands on 1%, and a target of 3 for q = 0.75, which lands on 10%.
    /// </summary>
    private static double Quantile(List<(Input Source, double W, double Logit)> sorted, double q, double sumW)
    {
        var target = q * sumW;
        double acc = 0;
        foreach (var r in sorted)
        {
            acc += r.W;
            if (acc >= target) return r.Source.Estimate.Pct!.Value;
        }
        // This is reached only if floating-point summing leaves the running total just short of
        // the target.
        return sorted[^1].Source.Estimate.Pct!.Value;
    }

    public sealed record Input(Source Source, Estimate Estimate, bool Probation);

    public sealed record Result(double Value, double Low, double High, List<Contribution> Contributions);
}
