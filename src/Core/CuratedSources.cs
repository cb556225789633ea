/*
 * Builds a fixed list of three curated sources, one survey and two tournament groups, each holding
 * a single dated point estimate. Every entry goes through Study, which fills the profile scores,
 * marks the source curated and active, adds its estimate and then passes the finished source to
 * Rules.Apply.
 */
namespace PDoomTray.Core;

/// <summary>
/// The survey anchors, built in code so they always carry the complete, current profile model.
/// </summary>
public static class CuratedSources
{
    /// <summary>
    /// Every call builds new Source objects, and the given now is stamped as both Added on each
    /// source and Recorded on its estimate.
    /// </summary>
    public static List<Source> Create(DateTimeOffset now) =>
    [
        Study("ai-researcher-survey-2023", "AI researcher survey (2023)", "survey",
            "AI Impacts survey. Median answer from AI researchers who publish at top venues (2,778 surveyed in October 2023; 655 answered this question): chance that future AI causes human extinction or similarly severe disempowerment within 100 years. Mean answer 14.4%.",
            "https://arxiv.org/abs/2401.02843", "5%", 5, new DateOnly(2024, 1, 5),
            expertise: 8, track: 5, method: 8, independence: 8, now: now),

        Study("xpt-superforecasters", "XPT superforecasters (2022)", "tournament",
            "Existential Risk Persuasion Tournament (Forecasting Research Institute). Median of 89 superforecasters (people with strong scored forecasting records), June–October 2022: chance of AI-caused human extinction by 2100.",
            "https://forecastingresearch.org/research/existential-risk-persuasion-tournament", "0.38%", 0.38, new DateOnly(2022, 10, 1),
            expertise: 6, track: 9, method: 9, independence: 8, now: now),

        Study("xpt-domain-experts", "XPT domain experts (2022)", "tournament",
            "Existential Risk Persuasion Tournament (Forecasting Research Institute). Median of the 80 domain experts, June–October 2022: chance of AI-caused human extinction by 2100.",
            "https://forecastingresearch.org/research/existential-risk-persuasion-tournament", "3%", 3, new DateOnly(2022, 10, 1),
            expertise: 8, track: 6, method: 9, independence: 7, now: now),
    ];

    /// <summary>
    /// The display text and pct must state the same figure, for example "0.38%" and 0.38, because
    /// Aggregator.Compute divides Pct by 100 before taking its logit.
    /// </summary>
    private static Source Study(string id, string name, string kind, string role, string url,
                                string display, double pct, DateOnly date,
                                double expertise, double track, double method, double independence,
                                DateTimeOffset now)
    {
        var s = new Source
        {
            Id = id, Name = name, Kind = kind, Origin = "curated", Role = role, Url = url,
            Expertise = expertise, TrackRecord = track, Methodology = method, Independence = independence,
            Status = "active", Added = now,
        };
        // Each source gets exactly one estimate, so it is also the source's latest, and it reuses
        // the study URL as its own.
        s.Estimates.Add(new Estimate { Display = display, Pct = pct, Shape = "point", StatementDate = date, Url = url, Recorded = now });
        // This runs last, so Rules.Apply sees the profile scores and the estimate already in
        // place.
        Rules.Apply(s);
        return s;
    }
}
