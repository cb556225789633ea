/*
 * Checks the two readers that turn Wikipedia text into estimates. ValueParser turns a written
 * figure into a percent, a shape and hedge flags. WikiTable finds the p(doom) table in a page's
 * wikitext and reads each row into a name, value text, date, role, note and link.
 */
using PDoomTray.Core;

namespace PDoomTray.Tests;

public class ValueParserTests
{
    /// <summary>
    /// Ranges are pooled in log-odds. For 10–20%: logit(0.10) = -2.197 and logit(0.20) = -1.386,
    /// whose mean -1.792 is ln(1/6), giving odds 1:6, so 1/7 = 14.29%. For 1-20%: logit(0.01) =
    /// -4.595, the mean is -2.991 and the sigmoid gives 4.78%.
    /// </summary>
    [Theory]
    [InlineData("17%", 17.0, "point", "")]
    [InlineData("10–20%", 14.2857, "range", "")]          // midpoint in log-odds, not 15
    [InlineData("1-20%", 4.7847, "range", "wide-range")]
    [InlineData(">90%", 90.0, "lower-bound", "bound")]
    [InlineData(">0%", null, "lower-bound", "bound")]      // a bound under 1% says nothing
    [InlineData("less than 5%", 5.0, "upper-bound", "bound")]
    [InlineData("c. 20%", 20.0, "point", "approximate")]
    [InlineData("10% (his words); 25% all-things-considered", 25.0, "point", "all-things-considered")]
    [InlineData("high", null, "none", "")]
    public void ReadsTheFigureAndHowItIsHedged(string display, double? pct, string shape, string flags)
    {
        var p = ValueParser.Parse(display);

        if (pct is null) Assert.Null(p.Pct);
        else Assert.Equal(pct.Value, p.Pct!.Value, 0.01);
        Assert.Equal(shape, p.Shape);
        Assert.Equal(flags, string.Join(",", p.Flags));
    }
}

public class WikiTableTests
{
    /// <summary>
    /// The first table is empty and carries no headers. The "Someone" row has only two cells.
    /// Neither yields a row, so four names come back.
    /// </summary>
    const string Page = """
        {| class="wikitable" style="border-collapse:collapse"
        |}
        Intro text.
        {| class="wikitable sortable"
        ! Name
        ! Statement
        ! P(doom)
        ! Date
        ! Notes
        |-
        | {{Sortname|Dan|Hendrycks|nolink=1}}
        | Interview
        | 80%<ref>If nothing changes, extinction within 10 years.</ref>
        | 2023
        | Director of the [[Center for AI Safety]]
        |-
        | [[Eliezer Yudkowsky|EY]]
        | Essay
        | >95%<ref name="ey">{{cite web|url=https://example.org/ey|title=Essay|date=14 June 2023}}</ref>
        |
        | Founder of [[Machine Intelligence Research Institute|MIRI]]
        |-
        | Someone
        | Too few cells
        |-
        | style="background:#eee" | Ada Lovelace
        | Talk
        | {{circa|10%}}<ref name="ey"/>
        | March 2024
        | Writer
        |-
        | [[Geoffrey Hinton|Hinton]]
        | Interview
        | align=center | 10–20%
        | 2024
        | Researcher
        |}
        """;

    [Fact]
    public void ReadsTheRowsOfThePDoomTable()
    {
        // Line endings are normalised to \n first, so the result does not hang on the line endings
        // of this source file.
        var rows = WikiTable.Parse(Page.Replace("\r\n", "\n"));

        // A piped link keeps its target, and an unquoted cell attribute is split off.
        Assert.Equal(["Dan Hendrycks", "Eliezer Yudkowsky", "Ada Lovelace", "Geoffrey Hinton"], rows.Select(r => r.Name));
        Assert.Equal("10–20%", rows[3].ValueText);

        var dan = rows[0];
        Assert.Equal("80%", dan.ValueText);
        // A year alone in the Date column reads as 1 January of that year.
        Assert.Equal(new DateOnly(2023, 1, 1), dan.Date);
        Assert.False(dan.DateFromCitation);
        Assert.Equal("Director of the Center for AI Safety", dan.Role);
        // A plain-text reference becomes the note, without its closing full stop.
        Assert.Equal("If nothing changes, extinction within 10 years", dan.Note);
        Assert.Null(dan.Url);

        // The date comes from the citation, which is a link rather than a note.
        var ey = rows[1];
        Assert.Equal(">95%", ey.ValueText);
        Assert.Equal(new DateOnly(2023, 6, 14), ey.Date);
        Assert.True(ey.DateFromCitation);
        Assert.Equal("Founder of MIRI", ey.Role);
        // A reference holding a cite template gives the URL and, with the Date cell empty, the
        // date. It gives no note.
        Assert.Null(ey.Note);
        Assert.Equal("https://example.org/ey", ey.Url);

        // The circa template reads as "c. 10%". The reused named reference does not bring the
        // citation's June 2023 date, so the Date column gives 1 March 2024.
        Assert.Equal("c. 10%", rows[2].ValueText);
        Assert.Equal(new DateOnly(2024, 3, 1), rows[2].Date);
    }

    [Fact]
    public void APageWithoutTheTableIsAFormatError()
    {
        // This table has only a Name column, and Parse throws instead of returning an empty list.
        Assert.Throws<FormatException>(() => WikiTable.Parse("{| class=\"wikitable\"\n! Name\n|-\n| A\n|}"));
    }
}
