/*
 * Scores a source's credibility on four 0–10 axes and folds them into one weight between 0.05 and
 * 1. Apply handles aggregates (surveys, tournaments) by rescoring only methodology. It handles
 * individuals by matching keywords in the lowercased role, and drops past-tense clauses for the
 * lab and advocacy checks. Methodology penalties come from flags on the latest estimate, and
 * FlagFromNote adds those flags from the estimate's free-text note. Each scoring step appends a
 * readable reason.
 */
using System.Text.RegularExpressions;

namespace PDoomTray.Core;

/// <summary>
/// Deterministic, offline expert weighting. Turns a raw estimate into a weight.
/// </summary>
public static class Rules
{
    /// <summary>
    /// Matches whole-word lab names or the phrases "ai company" and "ai lab"; it is case-sensitive,
    /// so it is applied only to text that is already lowercased.
    /// </summary>
    static readonly Regex AiLab = new(@"\b(openai|anthropic|deepmind|google|meta( platforms)?|xai|mistral|stability ai|inflection|isomorphic|microsoft|nvidia|eleutherai)\b|\bai (company|lab)\b",
        RegexOptions.Compiled);

    static readonly string[] RiskOrgs =
    [
        "center for ai safety", "machine intelligence research institute", "future of life institute",
        "pauseai", "controlai", "advocate",
    ];

    /// <summary>
    /// The four weights sum to 1.0, so scores of 10 on every axis give a weight of exactly 1.0.
    /// </summary>
    public const double WExpertise = 0.25, WTrack = 0.35, WMethod = 0.2, WIndependence = 0.2;
    public const double AggregateFactor = 4.0;

    public static void Apply(Source s)
    {
        var reasons = new List<string>();
        var latest = s.Latest;

        if (s.IsAggregate)
        {
            // Aggregates keep Expertise, TrackRecord and Independence as already set; methodology
            // is rescored starting from its existing value.
            Methodology(s, latest, reasons, s.Methodology);
            reasons.Insert(0, s.Kind == "survey"
                ? $"Large survey: counts as {AggregateFactor:0} individual estimates"
                : $"Scored forecasting tournament: counts as {AggregateFactor:0} individual estimates");
        }
        else
        {
            var role = s.Role.ToLowerInvariant();
            // Expertise matches the whole role, former jobs included, while lab leadership and
            // independence use only current clauses. Cases are tried top to bottom and the first
            // hit wins, so an ML researcher who also invests scores 8, not 4.
            var clauses = CurrentClauses(role);

            (s.Expertise, var exp) = true switch
            {
                _ when Has(role, "machine learning", "ai researcher", "ai research", "alignment",
                    "computer scientist", "ai scientist", "agi scientist", "turing award", "ai safety",
                    "godfather of ai", "machine intelligence") => (8.0, "AI research background"),
                _ when LeadsLab(clauses) => (7.0, "Leads an AI company"),
                _ when Has(role, "forecaster", "statistician") => (6.0, "Forecasting background"),
                _ when Has(role, "philosopher", "existential risk", "open philanthropy") => (6.0, "Studies catastrophic risk"),
                _ when Has(role, "journalist", "writer", "podcast", "streamer", "commentator") => (3.0, "Commentator rather than researcher"),
                _ when Has(role, "ceo", "founder", "businessman", "venture", "investor", "executive") => (4.0, "Business leader outside AI research"),
                _ when Has(role, "engineer", "physicist", "professor", "scientist") => (5.0, "Technical background"),
                _ => (4.0, "General background"),
            };
            reasons.Add($"{exp} (expertise {s.Expertise:0}/10)");

            var forecaster = Has(role, "forecaster", "statistician");
            // Only a forecaster or statistician keyword raises the track record; every other role
            // gets 3.
            s.TrackRecord = forecaster ? 6 : 3;
            reasons.Add(forecaster
                ? "Forecasting background (track record 6/10)"
                : "No public forecasting record (track record 3/10)");

            // Individuals start methodology at 6 before flag penalties.
            Methodology(s, latest, reasons, 6.0);

            (s.Independence, var ind) = true switch
            {
                _ when LeadsLab(clauses) => (4.0, "Leads an AI company: incentive to understate risk"),
                _ when clauses.Any(c => Has(c, RiskOrgs)) => (5.0, "Leads or advocates for an AI-risk organisation: incentive to stress risk"),
                _ when clauses.Any(c => AiLab.IsMatch(c)) => (6.0, "Works at an AI company"),
                _ => (7.0, "No obvious stake either way"),
            };
            // The independence cases above are first-match: a current lab leader scores 4 even
            // when the role also names a risk organisation.
            reasons.Add($"{ind} (independence {s.Independence}/10)");
        }

        // Example: expertise 8, track 3, methodology 6 and independence 7 give (2 + 1.05 + 1.2 +
        // 1.4) / 10 = 0.565. Results are clamped to [0.05, 1] and rounded to three decimals.
        s.Weight = Math.Round(Math.Clamp(
            (WExpertise * s.Expertise + WTrack * s.TrackRecord + WMethod * s.Methodology + WIndependence * s.Independence) / 10.0,
            0.05, 1.00), 3);
        s.Reasons = reasons;
    }

    /// <summary>
    /// Deducts fixed penalties from baseScore. Bound, wide-range and range are exclusive, and the
    /// harshest present wins; the other flags stack. Example: base 6 with wide-range and
    /// approximate gives 6 − 3 − 0.5 = 2.5.
    /// </summary>
    static void Methodology(Source s, Estimate? e, List<string> reasons, double baseScore)
    {
        var score = baseScore;
        var notes = new List<string>();
        // Covers both a missing estimate and one without a percentage, and stores methodology 0;
        // past this point e is non-null.
        if (e?.Pct is not double)
        {
            s.Methodology = 0;
            reasons.Add("No usable number (not counted)");
            return;
        }

        if (e.Flags.Contains("bound")) { score -= 4; notes.Add("only a bound"); }
        else if (e.Flags.Contains("wide-range")) { score -= 3; notes.Add("very wide range"); }
        else if (e.Shape == "range") { score -= 1; notes.Add("a range"); }
        if (e.Flags.Contains("approximate")) { score -= .5; notes.Add("approximate"); }
        if (e.Flags.Contains("conditional")) { score -= 2; notes.Add("conditional on a scenario"); }
        if (e.Flags.Contains("other-horizon")) { score -= 1; notes.Add("different time horizon"); }

        // Keeps stacked penalties in range: base 6 with bound, conditional, approximate and
        // other-horizon gives −1.5, stored as 0.
        s.Methodology = Math.Clamp(score, 0, 10);
        reasons.Add(notes.Count == 0
            ? $"Clear, specific number (methodology {s.Methodology:0.#}/10)"
            : $"Statement is {string.Join(", ", notes)} (methodology {s.Methodology:0.#}/10)");
    }

    /// <summary>
    /// Flags for an estimate, derived from its note.
    /// </summary>
    public static void FlagFromNote(Estimate e)
    {
        // Lowercasing lets every pattern below be written in lowercase only; a null or empty note
        // adds no flags.
        var note = (e.Note ?? "").ToLowerInvariant();
        if (note.Length == 0) return;

        // Conditional when the note opens with if, conditional, given or assuming, or contains
        // "conditional on" or "if" followed by an AI term.
        if (Regex.IsMatch(note, @"^(if|conditional|given|assuming)\b|\bconditional on\b|\bif (artificial|agi|asi|superintelligence)"))
            AddFlag(e, "conditional");

        // Splits after sentence punctuation, optionally followed by a quote mark, so each sentence
        // is judged alone.
        foreach (var sentence in Regex.Split(note, @"(?<=[.;!?][""”’']?)\s+"))
        {
            // Only sentences about a catastrophic outcome are checked for a time horizon.
            if (!Regex.IsMatch(sentence, @"extinct|doom|catastroph|messed up|wipe|kill|disempower|takeover"))
                continue;
            // Matches a decade, a year 2030–2069 after "by", or "within N years" with N ≤ 30. For
            // example, "extinction within 20 years" is flagged but "within 50 years" is not.
            if (Regex.IsMatch(sentence, @"within (the next )?(a |one )?decade|next decade|by 20[3-6]\d")
                || Regex.Matches(sentence, @"within (?:the next )?(\d+) years")
                       .Any(m => int.Parse(m.Groups[1].Value) <= 30))
            {
                AddFlag(e, "other-horizon");
                // One matching sentence is enough, so the scan stops.
                break;
            }
        }

    }

    /// <summary>
    /// Keeps flags unique, so calling FlagFromNote repeatedly adds no duplicates.
    /// </summary>
    static void AddFlag(Estimate e, string f) { if (!e.Flags.Contains(f)) e.Flags.Add(f); }

    /// <summary>
    /// Splits on commas, semicolons and the word "and", then drops clauses with past-tense markers.
    /// For example, "former openai researcher, founder of pauseai" keeps only "founder of pauseai".
    /// </summary>
    static List<string> CurrentClauses(string role) =>
        Regex.Split(role, @"[,;]|\band\b")
             .Select(c => c.Trim())
             .Where(c => c.Length > 0 && !Regex.IsMatch(c, @"\b(former|formerly|previously|ex-|once|worked|was)\b"))
             .ToList();

    /// <summary>
    /// The title and the lab must appear in the same clause. "ceo of openai" qualifies, but "ceo,
    /// openai" splits into two clauses and does not.
    /// </summary>
    static bool LeadsLab(List<string> clauses) =>
        clauses.Any(c => Regex.IsMatch(c, @"\b(ceo|co-?founder|founder|president|chief)\b") && AiLab.IsMatch(c));

    /// <summary>
    /// Case-insensitive substring test, not a whole-word match.
    /// </summary>
    static bool Has(string text, params string[] words) =>
        words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
}
