using System.Globalization;
using System.Text.RegularExpressions;

namespace PDoomTray.Core;

/// <summary>
/// Reads a human-entered value like "62%", "c. 20%", a range like "10-20%", "less than 5%"
/// or "more than 99%" into a probability in percent, or null when there is no number.
/// </summary>
public static class ValueParser
{
    /// <summary>
    /// Logit clamps to these bounds, so 0% and 100% map to finite log-odds of about ±5.29.
    /// </summary>
    public const double PMin = 0.005;   // 0.5%, soft floor on logit transform
    public const double PMax = 0.995;

    public sealed record Parsed(double? Pct, string Shape, List<string> Flags);

    /// <summary>Reads the number out of a value like "17%" or "10-20%", plus how the source hedged it.</summary>
    public static Parsed Parse(string? display)
    {
        var flags = new List<string>();
        string s = (display ?? "").Trim();

        // Several figures separated by ';': prefer the all-things-considered one.
        string[] alt = s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (alt.Length > 1)
        {
            string? pick = alt.FirstOrDefault(p => p.Contains("all-things-considered", StringComparison.OrdinalIgnoreCase));
            if (pick is not null) flags.Add("all-things-considered");
            s = pick ?? alt[0];
        }

        // Citations are removed before the other checks, so numbers inside parentheses are never
        // read.
        s = Regex.Replace(s, @"\(.*?\)", "").Trim();          // strip citations
        // Range only matches an ASCII hyphen, so en dash, em dash and minus are normalised first.
        s = s.Replace('–', '-').Replace('—', '-').Replace('−', '-');

        if (Regex.IsMatch(s, @"^(c\.|ca\.|~|circa|about|approx)", RegexOptions.IgnoreCase))
        {
            flags.Add("approximate");
            s = Regex.Replace(s, @"^(c\.|ca\.|~|circa|about|approx\.?)\s*", "", RegexOptions.IgnoreCase);
        }

        // range form: "10-20%" etc.
        Match m = Range.Match(s);
        if (m.Success)
        {
            double a = D(m.Groups[1].Value), b = D(m.Groups[2].Value);
            if (b < a) (a, b) = (b, a);
            // The midpoint is taken in log-odds. For example, 10-20% gives (−2.197 + −1.386)/2 =
            // −1.792, which is about 14.29%, not 15%.
            double mid = (Logit(a / 100) + Logit(b / 100)) / 2;
            // The range is flagged when the odds ratio of its ends exceeds 10. For example, 1-20%
            // gives 0.25/0.0101 ≈ 24.8, so it is flagged, while 10-20% gives only 2.25.
            if (Math.Exp(Logit(Math.Clamp(b / 100, PMin, PMax)) - Logit(Math.Clamp(a / 100, PMin, PMax))) > 10) flags.Add("wide-range");
            return new Parsed(Math.Round(Sigmoid(mid) * 100, 4), "range", flags);
        }

        Match n = Num.Match(s);
        if (!n.Success) return new Parsed(null, "none", flags);

        // Num takes the first number in the text, so "less than 5%" yields 5.
        double v = Math.Clamp(D(n.Groups[1].Value), 0, 100);
        if (s.StartsWith('>') || s.EndsWith("+") || s.Contains("%+") || s.StartsWith("more than", StringComparison.OrdinalIgnoreCase))
        {
            flags.Add("bound");
            // A lower bound under 1% says almost nothing, so it yields no number, though it is
            // still flagged as a bound.
            return new Parsed(v < 1 ? null : v, "lower-bound", flags);
        }
        if (s.StartsWith('<') || s.StartsWith("less than", StringComparison.OrdinalIgnoreCase))
        {
            flags.Add("bound");
            return new Parsed(v, "upper-bound", flags);
        }
        return new Parsed(v, "point", flags);
    }

    static readonly Regex Num = new(@"(\d+(?:\.\d+)?)", RegexOptions.Compiled);
    static readonly Regex Range = new(@"(\d+(?:\.\d+)?)\s*%?\s*-\s*(\d+(?:\.\d+)?)\s*%", RegexOptions.Compiled);

    public static double Logit(double p) { p = Math.Clamp(p, PMin, PMax); return Math.Log(p / (1 - p)); }
    public static double Sigmoid(double x) => 1 / (1 + Math.Exp(-x));
    /// <summary>
    /// The invariant culture makes "0.5" parse the same way on any system locale.
    /// </summary>
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
}
