using System.Text.Json.Serialization;

namespace PDoomTray.Core;

/// <summary>Everything the app knows, saved as state.json by <see cref="Store"/>.</summary>
public sealed class AppState
{
    /// <summary><see cref="Store.LoadState"/> keeps only this version; any other starts fresh.</summary>
    public int SchemaVersion { get; set; } = 2;
    public List<Source> Sources { get; set; } = new();
    public List<HistoryPoint> History { get; set; } = new();
    public List<DoomEvent> Events { get; set; } = new();
    public List<Headline> Headlines { get; set; } = new();
    /// <summary>Newsletter feed URL → the ETag of its last good response.</summary>
    public Dictionary<string, string> FeedETags { get; set; } = new();
    /// <summary>The Wikipedia revision last reconciled; null until the first successful read.</summary>
    public long? WikiRevisionId { get; set; }
    public DateTimeOffset? WikiRevisionTime { get; set; }
    public Assessment? Latest { get; set; }
    public DateTimeOffset? LastUpdate { get; set; }
    public DateTimeOffset? LastReview { get; set; }
    public string? LastReviewSummary { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset? LastErrorTime { get; set; }
}

/// <summary>User choices, saved as settings.json.</summary>
public sealed class AppSettings
{
    /// <summary>Local hours of the twice-daily updates.</summary>
    public int[] UpdateHours { get; set; } = [7, 19];
    /// <summary>Scheduled runs wait while on battery below this percentage; 0 means never.</summary>
    public int DeferBelowBatteryPct { get; set; } = 20;
    /// <summary>"system", "light" or "dark".</summary>
    public string Theme { get; set; } = "system";
    public DayOfWeek ReviewDay { get; set; } = DayOfWeek.Sunday;
    public int ReviewHour { get; set; } = 19;
    public bool KeepTrayVisible { get; set; } = true;
    /// <summary>Set once Windows has accepted the tray visibility choice.</summary>
    public bool TrayVisibilityApplied { get; set; }
    public bool TrayHintShown { get; set; }
}

/// <summary>A person or study whose estimates feed the pool.</summary>
public sealed class Source
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"person", or "survey" / "tournament" for the curated studies.</summary>
    public string Kind { get; set; } = "person";
    /// <summary>"wikipedia" or "curated".</summary>
    public string Origin { get; set; } = "";
    public string Role { get; set; } = "";
    public string? Url { get; set; }
    /// <summary>"active", "probation" or "retired".</summary>
    public string Status { get; set; } = "active";
    public DateTimeOffset Added { get; set; }
    public DateTimeOffset? ProbationUntil { get; set; }
    public List<Estimate> Estimates { get; set; } = new();

    // Scores out of 10 and the weight that Rules.Apply derives from them.
    public double Expertise { get; set; }
    public double TrackRecord { get; set; }
    public double Methodology { get; set; }
    public double Independence { get; set; }
    public double Weight { get; set; }
    public List<string> Reasons { get; set; } = new();

    /// <summary>The last estimate on record, or null.</summary>
    [JsonIgnore] public Estimate? Latest => Estimates.Count > 0 ? Estimates[^1] : null;
    /// <summary>A curated study that already pools many respondents.</summary>
    [JsonIgnore] public bool IsAggregate => Kind is "survey" or "tournament";
    /// <summary>Not retired, and its latest statement gives a usable number.</summary>
    [JsonIgnore] public bool Counts => Status != "retired" && Latest?.Pct is not null;
}

/// <summary>One statement of a source, as written and as read.</summary>
public sealed class Estimate
{
    /// <summary>The figure as the source wrote it, e.g. "10-20%".</summary>
    public string Display { get; set; } = "";
    /// <summary>The counted value in percent, or null when the statement gives no usable number.</summary>
    public double? Pct { get; set; }
    /// <summary>"point", "range", "lower-bound", "upper-bound" or "none".</summary>
    public string Shape { get; set; } = "none";
    public List<string> Flags { get; set; } = new();
    public string? Note { get; set; }
    public DateOnly? StatementDate { get; set; }
    public string? Url { get; set; }
    public DateTimeOffset Recorded { get; set; }

    /// <summary>The same statement: same figure, value and date. Metadata may differ.</summary>
    public bool SameAs(Estimate? other) =>
        other is not null && other.Display == Display && other.Pct == Pct && other.StatementDate == StatementDate;
}

/// <summary>An AI-safety headline shown for context.</summary>
public sealed class Headline
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public string Domain { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    /// <summary>The feed it came through: a newsletter's name, "Hacker News" or "GDELT".</summary>
    public string Via { get; set; } = "";
    public int Points { get; set; }
}

/// <summary>One reading of the pooled value.</summary>
public sealed class HistoryPoint
{
    public DateTimeOffset Time { get; set; }
    public double Value { get; set; }
    public double Low { get; set; }
    public double High { get; set; }
    /// <summary>"manual", "scheduled", "review" or "reconstructed".</summary>
    public string Trigger { get; set; } = "";
    /// <summary>Back-filled from statement dates rather than recorded at the time.</summary>
    [JsonIgnore] public bool Reconstructed => Trigger == "reconstructed";
}

/// <summary>A logged change to the pool and how far it moved the number.</summary>
public sealed class DoomEvent
{
    public DateTimeOffset Date { get; set; }
    /// <summary>"new", "revised", "removed" or "probation-ended".</summary>
    public string Kind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Url { get; set; }
    /// <summary>Points the pooled value moved because of this change.</summary>
    public double ImpactPts { get; set; }
    /// <summary>+1 or -1.</summary>
    public int Direction { get; set; }
    /// <summary>"minor", "moderate" or "major".</summary>
    public string Magnitude { get; set; } = "";
    public List<Headline> Headlines { get; set; } = new();
}

/// <summary>One source's part in a pooled result.</summary>
public sealed class Contribution
{
    public string SourceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Display { get; set; } = "";
    public double Pct { get; set; }
    public DateOnly? Date { get; set; }
    public double Reputability { get; set; }
    public double EffectiveWeight { get; set; }
    /// <summary>Fraction of the total weight.</summary>
    public double Share { get; set; }
    /// <summary>Weighted pull on the mean in log-odds; the pulls sum to zero.</summary>
    public double Pull { get; set; }
    public bool Probation { get; set; }
}

/// <summary>The latest pooled value with its plain-language summary.</summary>
public sealed class Assessment
{
    public DateTimeOffset Time { get; set; }
    public double Value { get; set; }
    public double Low { get; set; }
    public double High { get; set; }
    public List<string> Summary { get; set; } = new();
    public List<string> PullingUp { get; set; } = new();
    public List<string> PullingDown { get; set; } = new();
    public string ConfidenceNote { get; set; } = "";
    public List<Contribution> Contributions { get; set; } = new();
}
