using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace PDoomTray.Core;

/// <summary>
/// Extracts the P(doom) table from Wikipedia's wikitext into clean rows.
///
/// The point of this type is fidelity: chart surveys are messy — hedged values
/// like "~5–10%" versus "PauseAI 3–60%", approximate dates like "c. 2025",
/// multi-source date templates — and the popup's Sources tab quotes these
/// strings verbatim. So figures are STORED as written and displayed as-is;
/// nothing downstream re-derives a number from them.
///
/// We parse WIKITEXT rather than rendered HTML: the Sources tab wants the
/// table as the editors wrote it, references included, and the wikitext is
/// stabler than Wikipedia's reflowed table markup. Templates are folded into
/// plain text — `{{Sortname|A|B}}` → "A B", `{{circa|2025}}` → "c. 2025",
/// `{{ubl|X|Y}}` → "X; Y" — rather than left as braces.
/// </summary>
public static class WikiTable
{
    /// <summary>The table as the app renders it: the P(doom) header plus the rows that
    /// carry a figure — the same filtering the rendered page applies.</summary>
    public static System.Collections.Generic.List<WikiRow> Parse(string wikitext)
    {
        // 1. Named reference definitions and the header. Templates disagree
        //    about quote order — {{cite arXiv|title=…|eprint=…}} vs
        //    {{cite web|url=…|title=…} — so parse per attribute, not per tag
        //    shape. Back-references (<ref name="x"/>) show up as <ref name="x"/>
        //    and are resolved in the second pass.
        var namedRefs = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match rm in RefDef.Matches(wikitext))
        {
            // The name comes from the opening tag's attribute text, so a definition whose name is
            // unquoted or comes after other attributes still resolves.
            var nm = NameAttr.Match(rm.Groups[1].Value);
            // Definitions with blank bodies are skipped, and TryAdd keeps the first body when a
            // name is defined twice.
            if (nm.Success && rm.Groups[2].Value.Trim().Length > 0)
                namedRefs.TryAdd(nm.Groups[1].Value, rm.Groups[2].Value);
        }

        // The CSS stylesheet also has tables (border-collapse:…), so hunt for
        // the P(doom) table specifically: the `{|class="wikitable"` just
        // before a "! P(doom)" header. (Don't allow `|` inside the opening
        // tag — a note-chip's class can contain "{{!}}", which would end it.)
        var header = Regex.Match(wikitext, @"\n!\s*(?:[^\n|]*\|)?\s*P\(doom\)\s*\n");
        // Searching backwards from the header picks the nearest "{|" before it, which skips any
        // earlier tables on the page.
        int tableStart = header.Success ? wikitext.LastIndexOf("{|", header.Index, StringComparison.Ordinal) : -1;
        if (tableStart < 0)
            throw new FormatException("Couldn't find the P(doom) table on the Wikipedia page.");
        // The table runs to the first "\n|}" after its opening; without one,
        // it runs to the end of the page.
        int tableEnd = wikitext.IndexOf("\n|}", tableStart, StringComparison.Ordinal);
        // Without a closing "\n|}", the rest of the page is treated as table text.
        string table = tableEnd > tableStart ? wikitext[tableStart..tableEnd] : wikitext[tableStart..];

        var rows = new System.Collections.Generic.List<WikiRow>();
        // Split the table into rows at row markers ("|-" plus any style text).
        // Then split each row into cells AND the references that masked the
        // placeholders they fill, in order, one token per cell.
        foreach (var r in Regex.Split(table, @"\n\|-[^\n]*").Skip(1))
        {
            var refs = new System.Collections.Generic.List<string>();
            // Each ref becomes an Open/index/Close placeholder before the cells are split, so a
            // "\n|" inside a citation can't open a new cell. The index points into refs for this
            // row only.
            var cells = RefTag.Replace(r, m =>
                {
                    refs.Add(m.Value);
                    return Open + (refs.Count - 1).ToString() + Close;
                })
                .Split("\n|")
                .Skip(1)
                .Select(SplitAttrs)
                .ToList();
            // Rows with fewer than five cells are skipped. Name is cell 0, value 2, date 3, source
            // 4, and cell 1 is never read.
            if (cells.Count < 5) continue;

            string name = CleanName(cells[0].content);
            // A row whose name cleans down to nothing (a spacer or rowspan filler) produces no
            // entry.
            if (name.Length == 0) continue;
            string valueCell = cells[2].content;
            var urls = new System.Collections.Generic.List<string>();
            foreach (Match m in Placeholder.Matches(valueCell))
            {
                // The index always comes from this row's own Replace pass, so it is always within
                // refs.
                string reftext = refs[int.Parse(m.Groups[1].Value)];
                string? refContent = RefDef.Match(reftext) is { Success: true } rc
                    ? rc.Groups[2].Value
                    : NameAttr.Match(reftext) is { Success: true } nm && namedRefs.TryGetValue(nm.Groups[1].Value, out var nc)
                        ? nc
                        : null; // an unresolved back-reference (shouldn't happen)
                // Refs whose body is a cite template are dropped. Only bare refs, such as a plain
                // URL or a note, reach the urls list.
                if (refContent is null || refContent.Contains("{{cite", StringComparison.OrdinalIgnoreCase))
                    continue; // cite templates are purely bibliographic — not a URL
                urls.Add(CleanMarkup(refContent));
            }
            // Placeholders are stripped before value templates are expanded, so a ref never leaks
            // into the figure as written.
            string value = CleanMarkup(ExpandValueTemplates(Placeholder.Replace(valueCell, "")));
            var date = TryDate(CleanMarkup(cells[3].content));
            bool dateFromCitation = false;
            if (date is null)
            {
                // Some editors move the date out of the table row into the
                // source's own citation, e.g.
                //   {{Statement|name=Will Superintelligence Arrive? (January 2025)}}{{chart|{{cite news … |date=19 January 2025 …}}}}
                // The row itself still carries the full attribution ("source",
                // "url"), so recover the date from the references too.
                var m = Regex.Match(string.Join("\n", refs), @"\|\s*date\s*=\s*([^|}]+)");
                // The first "|date=" across all of the row's refs is used, even when it belongs to
                // a ref outside the value cell.
                if (m is { Success: true })
                {
                    date = TryDate(m.Groups[1].Value.Trim());
                    // The flag marks a date borrowed from a citation rather than one stated in the
                    // date cell.
                    dateFromCitation = date.HasValue;
                }
            }
            string source = CleanMarkup(cells[4].content);
            // The first cite URL among the row's references becomes the source's link.
            var citeUrl = Regex.Match(string.Join("\n", refs), @"\|\s*url\s*=\s*(https?://[^\s|}]+)");
            // Unlike urls, this takes cite templates from every cell in the row. It is null when
            // no http(s) url= parameter is present.
            string? linkUrl = citeUrl is { Success: true } ? citeUrl.Groups[1].Value : null;

            rows.Add(new WikiRow(name, value, date, dateFromCitation, source,
                urls.Count > 0 ? string.Join(" ", urls) : null, linkUrl));
        }
        return rows;
    }

    /// <summary>Pulls a cell's display attributes ("rowspan=2 |…") off the
    /// front; a cell with no attribute part is all content.</summary>
    private static (string attrs, string content) SplitAttrs(string cell)
    {
        var m = CellAttrs.Match(cell);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : ("", cell);
    }

    /// <summary>"{{Sortname|Dan|Hendrycks}}" → "Dan Hendrycks"; piped links keep
    /// their target ("[[Eliezer Yudkowsky|Yudkowsky]]" → "Eliezer Yudkowsky").</summary>
    private static string CleanName(string cell)
    {
        var m = Regex.Match(cell, @"\{\{\s*sortname\s*\|([^|}]+)\|([^|}]+)", RegexOptions.IgnoreCase);
        // Sortname keeps only its first two parameters, so "{{Sortname|Dan|Hendrycks|nolink=1}}"
        // still gives "Dan Hendrycks".
        string name = m.Success
            ? m.Groups[1].Value.Trim() + " " + m.Groups[2].Value.Trim()
            : Regex.Match(cell, @"\[\[([^\]|]+)\|([^\]]+)\]\]") is { Success: true } fl
                ? fl.Groups[1].Value
                : CleanMarkup(cell);
        return Regex.Replace(name, @"\s+", " ").Trim();
    }

    /// <summary>Templates that carry a value (as opposed to page furniture):
    /// {{circa|2025}} → "c. 2025", {{ubl|A|B}} → "A; B".</summary>
    private static string ExpandValueTemplates(string s)
    {
        // Parameters after the first are dropped, so "{{circa|2025|lk=no}}" becomes "c. 2025".
        s = Regex.Replace(s, @"\{\{\s*circa\s*\|([^|}]+)[^}]*\}\}", "c. $1", RegexOptions.IgnoreCase);
        // Splitting on '|' means a nested template or piped link inside ubl would also be cut
        // apart.
        s = Regex.Replace(s, @"\{\{\s*ubl\s*\|([^}]*)\}\}",
            m => string.Join("; ", m.Groups[1].Value.Split('|')), RegexOptions.IgnoreCase);
        return s;
    }

    /// <summary>Strips wikitext markup (links, bold, refs, templates) down to
    /// plain display text, keeping the words the editors wrote.</summary>
    public static string CleanMarkup(string s)
    {
        s = Placeholder.Replace(s, ""); // refs are handled before this; defensive
        s = Regex.Replace(s, @"\[\[(?:File|Image):[^\]]*\]\]", "", RegexOptions.IgnoreCase);
        // Piped links must be handled before bare links, or "[[A|B]]" would come out as "A|B".
        s = Regex.Replace(s, @"\[\[([^\]|]*)\|([^\]]*)\]\]", "$2");   // [[Target|Text]] → Text
        s = Regex.Replace(s, @"\[\[([^\]]*)\]\]", "$1");              // [[Text]] → Text
        s = Regex.Replace(s, @"\[https?://\S+\s([^\]]*)\]", "$1");    // [url Text] → Text
        // This runs before template removal, so its pipe survives as text.
        s = s.Replace("{{!}}", "|"); // {{!}} is the literal-pipe template (e.g. "n = 20{{!}}38")
        // Templates carry no display text worth showing — but flattening
        // NESTED ones ({{su_p|10<sup>26{{!}}27</sup>}}) needs an inner round
        // and the {{!}} above to already be gone: only then does the
        // innermost {{…}} match and blank out.
        for (int guard = 0; guard < 3; guard++)
            s = Regex.Replace(s, @"\{\{[^{}]*\}\}", "");
        s = Regex.Replace(s, @"'{2,}", "");                           // '' / ''' emphasis
        // Tags are replaced with a space rather than nothing, so "a<br>b" keeps two words. The
        // whitespace collapse below then tidies up.
        s = Regex.Replace(s, @"<[^>]+>", " ");                        // <br>, <sup>, etc.
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
        // A single trailing period is trimmed, so a value that ends a sentence doesn't carry a
        // stray dot.
        return Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.').Trim();
    }

    /// <summary>The cite dates Wikipedia uses: ISO, "14 June 2023",
    /// "June 14, 2023", or year-only — sorted as far as the precision allows.</summary>
    private static readonly string[] DateFormats =
    {
        "yyyy-MM-dd", "d MMMM yyyy", "MMMM d, yyyy", "MMMM yyyy", "MMM d, yyyy",
        "d MMM yyyy", "yyyy",
    };

    private static DateOnly? TryDate(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var d))
            return DateOnly.FromDateTime(d); // partial dates default to day 1
        return null;
    }

    // Whole-word tag matching is load-bearing: note-chip cells carry
    // class="notetag" with style attributes, which a substring match on
    // attributeless tags would misread as table furniture and delete.
    private static readonly Regex RefTag = new(@"<ref\b[^>]*/>|<ref\b[^>]*>.*?</ref>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// These control characters never occur in wikitext, so a placeholder can't collide with editor
    /// text.
    /// </summary>
    private const char Open = '\u0001', Close = '\u0002';
    private static readonly Regex Placeholder = new(Open + @"(\d+)" + Close, RegexOptions.Compiled);
    // The attribute run and the content are split by pipe COUNT, not a lookbehind:
    // attribute-free content legitimately contains "||" (e.g.
    // [[Phi_(golden_ratio)|Φ…]] || [[Probability distribution|…]] as prose), so
    // "not preceded by another pipe" wrongly matched mid-content and — worse —
    // backtracked to split INSIDE a single-pipe piped link, truncating cells
    // mid-markup and leaking fragments.
    private static readonly Regex CellAttrs = new(@"^\s*((?:[a-zA-Z-]+\s*=\s*(?:""[^""]*""|[^\s""|{}\[\]]+)\s*)+)\|(?!\|)(.*)$",
        RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Excluding '/' from the attributes keeps self-closing back-references out, so only refs with
    /// a body count as definitions.
    /// </summary>
    private static readonly Regex RefDef = new(@"<ref\b([^>/]*)>(.*?)</ref>", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
    /// <summary>
    /// Quotes are optional: a quoted name runs to the closing quote, spaces included, and an
    /// unquoted one stops at whitespace, '/' or '&gt;'.
    /// </summary>
    private static readonly Regex NameAttr = new(@"name\s*=\s*(?:""(?<1>[^""]+)""|(?<1>[^""\s/>]+))", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
