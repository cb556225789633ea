/*
 * Shows the latest pooled reading and everything behind it: the week-over-week change, a status
 * banner, the chart, overview lists, recent headlines, contribution bars, the event log and the
 * source grid. Render takes one snapshot of engine state through a single Read call and rebuilds
 * every bound list from it. It runs at construction, on radio-button range changes, and, queued
 * through the dispatcher, whenever the engine, the Theme or the system preferences raise a change.
 * The constructor subscribes to those events, and the Closed handler removes the subscriptions
 * again; minimising the window closes it, so that handler also runs then. The nested row classes
 * turn model objects into the strings, URIs and brushes that the XAML binds to.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using PDoomTray.Core;
using WMedia = System.Windows.Media;

namespace PDoomTray.UI;

public partial class DetailsWindow : Window
{
    /// <summary>
    /// Supplies state through Read and raises Changed; Busy and BusyText decide which banner shows.
    /// </summary>
    readonly Engine _engine;
    /// <summary>
    /// Only used to work out the next update and review times for the footer.
    /// </summary>
    readonly Scheduler _scheduler;
    /// <summary>
    /// Runs jobs and opens settings for the buttons in this window.
    /// </summary>
    readonly TrayHost _tray;
    /// <summary>
    /// Set from a range radio button's Tag; Render turns it into the chart's lower time bound.
    /// </summary>
    int _rangeDays;          // 0 = full history
    /// <summary>
    /// Range_Checked can fire while InitializeComponent is still building the tree, before Render
    /// can run; until this is set, the handler only records the day count.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Ensures the extra re-fit after the first reading happens once per window.
    /// </summary>
    bool _fittedWithData;

    public DetailsWindow(Engine engine, Scheduler scheduler, TrayHost tray)
    {
        _engine = engine;
        _scheduler = scheduler;
        _tray = tray;
        InitializeComponent();
        _ready = true;

        // Bottom-right of the work area
        var wa = SystemParameters.WorkArea;
        // Width and Height are still the XAML sizes here; for example, a work area ending at
        // x=1920 with Width 420 gives Left 1488.
        Left = wa.Right - Width - 12;
        // If the window is taller than the work area, Math.Max pins the top 12 below the work
        // area's top instead of pushing it off screen.
        Top = Math.Max(wa.Top + 12, wa.Bottom - Height - 12);

        // Settle to the content's real height once rendered (description text
        // wraps, so this can't be a compile-time number). Re-fit when a reading
        // first arrives, since the assessment block then gets filled in.
        Loaded += (_, _) => { FitToContent(); _fittedWithData = _engine.Read(s => s.Latest) is not null; };

        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        StateChanged += OnStateChange;
        _engine.Changed += OnChanged;
        // SystemEvents and Theme are static events that would keep this window referenced after
        // closing, so every subscription made here is undone on Closed.
        Closed += (_, _) =>
        {
            _engine.Changed -= OnChanged;
            SystemEvents.UserPreferenceChanged -= OnPrefs;
            Theme.Changed -= OnChanged;
        };
        SystemEvents.UserPreferenceChanged += OnPrefs;
        Theme.Changed += OnChanged;

        // Fills the method panel once; Render never touches it.
        BuildMethod();
        Render();
    }

    void FitToContent()
    {
        // Make room for the populated Overview, which is taller and scrolls.
        var wa = SystemParameters.WorkArea;
        // Forces a layout pass so the scroll viewer's extent and viewport reflect the text that is
        // currently bound.
        UpdateLayout();
        // This is the overflow that would otherwise need scrolling; for example, an extent of 900
        // and a viewport of 600 give 300, so a 700-high window grows to 1004, capped at the
        // work-area height minus 24.
        var extra = OverviewScroll.ExtentHeight - OverviewScroll.ViewportHeight;
        if (extra > 0) Height = Math.Min(Height + extra + 4, wa.Height - 24);
        // Re-anchors the bottom edge after the height change.
        Top = Math.Max(wa.Top + 12, wa.Bottom - Height - 12);
    }

    /// <summary>
    /// BeginInvoke queues Render on this window's dispatcher, so controls are only touched on the
    /// UI thread, whatever thread raised the event.
    /// </summary>
    void OnChanged() => Dispatcher.BeginInvoke(Render);
    void OnPrefs(object s, UserPreferenceChangedEventArgs e) => Dispatcher.BeginInvoke(Render);

    void Render()
    {
        var now = DateTimeOffset.Now;
        // The lists are copied inside the selector, so the rest of Render works only on values
        // taken in this one call.
        var (a, hist, events, sources, headlines, err, errTime, review, reviewSummary, wikiRev) = _engine.Read(s =>
            (s.Latest, s.History.ToList(), s.Events.ToList(), s.Sources.ToList(),
             s.Headlines.ToList(), s.LastError, s.LastErrorTime, s.LastReview, s.LastReviewSummary,
             s.WikiRevisionTime));
        bool dark = Theme.IsDark;
        var pal = ChartPalette.For(dark);

        // Assessment
        ValueText.Text = a is null ? "–" : $"{a.Value:0.0}%";
        if (a is not null)
        {
            // Reconstructed history points are excluded from the baseline for the weekly change.
            var prior = hist.Where(h => !h.Reconstructed).ToList();
            // Takes the last matching entry in list order that is at least seven days old.
            var weekAgo = prior.LastOrDefault(h => h.Time <= now.AddDays(-7));
            // For example, a current value of 42.3 and a baseline of 40.0 give d = 2.3, shown as
            // "▲ 2.3 pts"; any change under 0.05 in size reads as no change.
            double d = weekAgo is null ? 0 : a.Value - weekAgo.Value;
            DeltaText.Text = weekAgo is null ? "First week of tracking"
                : Math.Abs(d) < 0.05 ? "No change vs a week ago"
                : $"{(d > 0 ? "▲" : "▼")} {Math.Abs(d):0.0} pts vs a week ago";
            BandText.Text = "Middle half of weighted estimates: " + Pct(a.Low) + "–" + Pct(a.High);
            UpdatedText.Text = $"Updated {a.Time:dddd MMM d, h:mm tt} · {a.Contributions.Count} estimates pooled"
                + (wikiRev is { } r ? $" · Wikipedia as of {r.ToLocalTime():MMM d}" : "");
        }
        else { DeltaText.Text = BandText.Text = ""; UpdatedText.Text = "No reading yet."; }

        // Banner
        UpdateButton.IsEnabled = !_engine.Busy;
        // Priority order: a running job, then the last error, then no reading yet; the busy banner
        // passes null, so it shows no button.
        if (_engine.Busy) ShowBanner(_engine.BusyText + " This takes a few seconds.", null);
        else if (err is not null) ShowBanner($"Last update ({errTime:MMM d, h:mm tt}): {err}", "Try again");
        else if (a is null) ShowBanner("Getting the first reading from Wikipedia's table of published estimates.", "Update now");
        else Banner.Visibility = Visibility.Collapsed;

        // Chart
        DateTimeOffset from = _rangeDays == 0 ? DateTimeOffset.MinValue : now.AddDays(-_rangeDays);
        // A range of 0 passes MinValue, so the chart keeps the whole history.
        Chart.SetData(hist, events, from, dark);

        // Overview
        SummaryList.ItemsSource = a?.Summary is { Count: > 0 } s ? s
            : new List<string> { "The breakdown appears after the first update." };
        // Empty lists rather than null keep the bound lists cleared when there is no reading.
        PullingUp.ItemsSource = a?.PullingUp ?? new List<string>();
        PullingDown.ItemsSource = a?.PullingDown ?? new List<string>();
        ConfidenceText.Text = a?.ConfidenceNote ?? "";
        // Only headlines from the last 7 days, at most 8 in total and at most 3 per source.
        var head = PublicData.Diverse(
            headlines.Where(h => h.Date > now.AddDays(-7)), n: 8, perSource: 3)
            .Select(h => new HeadlineRow(h)).ToList();
        HeadlineList.ItemsSource = head;
        NoHeadlinesText.Visibility = head.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // Sources breakdown: what actually feeds the number
        if (a is { Contributions.Count: > 0 })
        {
            CompositionText.Text = "Bars show each source's share of the total weight. Large studies count as "
                + "4 individual estimates; older statements count for less.";
            // Bars are scaled against the largest share, so the top source fills its whole row.
            double max = a.Contributions.Max(c => c.Share);
            // Only the first 12 contributions, in the order the assessment lists them, get bars.
            Contributions.ItemsSource = a.Contributions.Take(12)
                .Select(c => new ContributionRow(c, max, pal)).ToList();
            // For example, 15 contributions leave 3 to mention here.
            int more = a.Contributions.Count - 12;
            MoreText.Text = more > 0 ? $"+ {more} more in the Sources tab." : "";
            NoContribText.Visibility = Visibility.Collapsed;
        }
        else
        {
            CompositionText.Text = MoreText.Text = "";
            Contributions.ItemsSource = null;
            NoContribText.Visibility = Visibility.Visible;
        }

        // Events
        var rows = events.OrderByDescending(e => e.Date).Select(e => new EventRow(e, pal)).ToList();
        EventList.ItemsSource = rows;
        NoEventsText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EventList.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Sources
        var shares = a?.Contributions.ToDictionary(c => c.SourceId, c => c.Share) ?? new();
        // Non-retired sources sort first, because false orders before true. Counted sources then
        // follow by share, and uncounted ones get -1, so they fall below every counted one. Weight
        // breaks the remaining ties.
        var grid = sources.OrderBy(s => s.Status == "retired")
            .ThenByDescending(s => shares.GetValueOrDefault(s.Id, -1))
            .ThenByDescending(s => s.Weight)
            .Select(s => new SourceRow(s, shares.TryGetValue(s.Id, out var sh) ? sh : null))
            .ToList();
        SourceGrid.ItemsSource = grid;
        // The generic description shows until both the review time and its summary exist.
        ReviewText.Text = review is null || reviewSummary is null
            ? "The weekly review promotes new sources that finished their four weeks at half weight, re-checks every weight, and summarises the week's changes."
            : $"Last weekly review {review:MMM d}. {reviewSummary}";

        // Re-fit once the assessment block has real text (it appears after the
        // first update), so the whole breakdown is visible rather than scrolled.
        if (!_fittedWithData && a is not null && IsLoaded)
        {
            _fittedWithData = true;
            // Queuing at Loaded priority lets the newly bound text lay out before FitToContent
            // measures it.
            Dispatcher.BeginInvoke((System.Action)FitToContent, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // Due returns four values; only the next update and next review times are used.
        var (_, _, nextUpdate, nextReview) = _scheduler.Due(now);
        FooterText.Text = $"Next update {When(nextUpdate, now)} · Weekly review {When(nextReview, now)}";
    }

    /// <summary>
    /// Values under 1 keep two decimals: 0.25 shows as "0.25%", while 12.34 shows as "12.3%".
    /// </summary>
    static string Pct(double v) => v < 1 ? $"{v:0.##}%" : $"{v:0.#}%";

    /// <summary>
    /// Compares calendar dates, so a time later today reads "today 3:00 PM" and anything on the
    /// next date reads "tomorrow"; everything else gets the weekday and date.
    /// </summary>
    static string When(DateTimeOffset t, DateTimeOffset now) =>
        t.Date == now.Date ? $"today {t:h:mm tt}"
        : t.Date == now.Date.AddDays(1) ? $"tomorrow {t:h:mm tt}"
        : $"{t:ddd MMM d, h:mm tt}";

    /// <summary>
    /// A null button label hides the button; the label is still assigned either way.
    /// </summary>
    void ShowBanner(string text, string button)
    {
        Banner.Visibility = Visibility.Visible;
        BannerText.Text = text;
        BannerButton.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
        BannerButton.Content = button;
    }

    void BannerButton_Click(object sender, RoutedEventArgs e) => _tray.RunNow(JobKind.Update);
    void Update_Click(object sender, RoutedEventArgs e) => _tray.RunNow(JobKind.Update);
    void Settings_Click(object sender, RoutedEventArgs e) => _tray.ShowSettings();

    void Range_Checked(object sender, RoutedEventArgs e)
    {
        // A tag that is missing or not a number leaves the previous range in place, but the window
        // still re-renders.
        if (sender is RadioButton rb && rb.Tag is string t && int.TryParse(t, out int days)) _rangeDays = days;
        if (_ready) Render();
    }

    void Link_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        if (e.Uri is not null) Native.OpenUrl(e.Uri.ToString());
        // Marking the event handled stops the hyperlink's default navigation, so only OpenUrl
        // runs.
        e.Handled = true;
    }

    void OnStateChange(object? sender, EventArgs e)
    {
        // Plain Close(): the Closed handler unsubscribes from SystemEvents and
        // Theme, which Hide() would leak.
        if (WindowState == WindowState.Minimized) Dispatcher.BeginInvoke((Action)Close);
    }

    // ==================================================================
    // "How it works" content. Built in code (not XAML) because it's long.
    // ==================================================================
    void BuildMethod()
    {
        // H and P append to the panel in call order, so the order of the calls below is the
        // on-screen order.
        void H(string t) => MethodPanel.Children.Add(new TextBlock
        {
            Text = t, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 14, 0, 4)
        });
        void P(string t) => MethodPanel.Children.Add(new TextBlock
        {
            Text = t, TextWrapping = TextWrapping.Wrap, LineHeight = 21, Margin = new Thickness(0, 0, 0, 6)
        });

        H("What the number means");
        P(Text.Definition);

        H("Where the estimates come from");
        P("Wikipedia's P(doom) article keeps a table of estimates that named people have stated publicly, each "
          + "with a date and a citation. The app reads it twice a day, from the newest version that has stood "
          + "for at least 24 hours (so a vandalised edit doesn't get through). Three large studies are added: "
          + "the 2023 survey of AI researchers and the 2022 forecasting tournament's superforecasters and "
          + "domain experts.");
        P("Ranges count at their midpoint (in log-odds). Bounds like \">90%\" count at the bound. Statements "
          + "that give no size, like \">0%\", aren't counted. When someone gives two numbers, the "
          + "all-things-considered one is used. Footnotes are read for conditions (\"if superintelligence is "
          + "created\") and shorter time horizons.");

        H("How sources are weighted");
        // The percentages are formatted from the Rules weight constants at runtime, so the text
        // follows any change to them.
        P($"Each source gets four scores from visible rules, based on how Wikipedia describes them and how the "
          + $"estimate is stated: forecasting track record ({Rules.WTrack:P0}), "
          + $"expertise ({Rules.WExpertise:P0}), how clear and specific the statement is ({Rules.WMethod:P0}), "
          + $"and independence ({Rules.WIndependence:P0}). Leading an AI company or an AI-risk organisation "
          + $"lowers independence, in either direction. Hover a row in the Sources tab to see every reason.");
        // The recency floor and probation factor are likewise read from Aggregator.
        P($"Large studies count as 4 individual estimates. Older statements count for "
          + $"less (half weight after 3 years, never below {Aggregator.RecencyFloor:P0}). "
          + $"New people added to the table count at {Aggregator.ProbationFactor:P0} weight for four weeks; the "
          + $"weekly review promotes them.");

        H("How the number is computed");
        P("The pooled value is the weighted average of everyone's log-odds, converted back to a probability: "
          + "the standard way to combine forecasts. Extreme views count, but they can't dominate the result "
          + "the way they would in a simple average.");
        P("The event log records each real change (an estimate added, revised or removed) with how far it "
          + "moved the number, alongside the AI-safety headlines from that time. Headlines come from the "
          + "Transformer, AI Safety Newsletter and Import AI newsletters, Hacker News and GDELT. They're "
          + "context only and never change the number.");

        H("Caveats");
        P("These are subjective estimates with different definitions and horizons, and Wikipedia's list "
          + "reflects who its editors have recorded. Treat the number as a structured summary of stated "
          + "opinion, not a measurement or a forecast. The rules are in the app's source code "
          + "(Core/Rules.cs).");
        P(Text.DataCredit);
    }

    // ==================================================================
    // Rows
    // ==================================================================
    sealed class HeadlineRow
    {
        public HeadlineRow(Headline h)
        {
            Title = h.Title;
            // An invalid or relative URL gives a null Link rather than throwing.
            Link = Uri.TryCreate(h.Url, UriKind.Absolute, out var u) ? u : null;
            // When the domain and the feed are the same, it is shown once; otherwise both are
            // named.
            string src = h.Via == h.Domain ? h.Via : $"{h.Domain} · via {h.Via}";
            Meta = $"{src} · {h.Date.ToLocalTime():MMM d}";
        }
        public string Title { get; }
        public Uri? Link { get; }
        public string Meta { get; }
    }

    sealed class ContributionRow
    {
        public ContributionRow(Contribution c, double maxShare, ChartPalette pal)
        {
            Name = c.Name;
            PctText = c.Display;
            Meta = $"{c.Share:P0} of weight · reputability {c.Reputability:0.00}" + (c.Date is { } d ? $" · {d:yyyy}" : " · undated") + (c.Probation ? " · new" : "");
            // "Counted as" is added only when the stated figure's first number differs from the
            // counted Pct by more than 0.01. If Display has no digits, ParseFirst gives NaN, the
            // comparison is false, and nothing is added.
            Tip = $"{c.Name}: stated {c.Display}" + (Math.Abs(c.Pct - ParseFirst(c.Display)) > 0.01 ? $", counted as {c.Pct:0.##}%" : "");
            // The bar fraction is clamped to 0.02–1, so even a tiny share leaves a sliver; for
            // example, a share of 0.05 against a maximum of 0.2 gives 0.25.
            double f = maxShare <= 0 ? 0 : Math.Clamp(c.Share / maxShare, 0.02, 1);
            ShareStar = new GridLength(f, GridUnitType.Star);
            // The small addition keeps the remaining star column from reaching zero when f is 1.
            RestStar = new GridLength(1 - f + 0.0001, GridUnitType.Star);
            Fill = pal.Line;
            Track = ChartPalette.B(((WMedia.SolidColorBrush)pal.Line).Color.ToString(), 0.16);
        }
        /// <summary>
        /// Skips to the first digit, then reads digits and dots with the invariant culture, so
        /// "&gt;90%" parses as 90.
        /// </summary>
        static double ParseFirst(string s) => double.TryParse(
            new string(s.SkipWhile(ch => !char.IsDigit(ch)).TakeWhile(ch => char.IsDigit(ch) || ch == '.').ToArray()),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN;

        public string Name { get; }
        public string PctText { get; }
        public string Meta { get; }
        public string Tip { get; }
        public GridLength ShareStar { get; }
        public GridLength RestStar { get; }
        public WMedia.Brush Fill { get; }
        public WMedia.Brush Track { get; }
    }

    sealed class EventRow
    {
        public EventRow(DoomEvent e, ChartPalette pal)
        {
            DateText = e.Date.ToString("MMM d, yyyy");
            // A direction of zero or below shows the down glyph and colour.
            Glyph = e.Direction > 0 ? "▲" : "▼";
            GlyphBrush = e.Direction > 0 ? pal.Up : pal.Down;
            Title = e.Title;
            Summary = e.Summary;
            Url = Uri.TryCreate(e.Url, UriKind.Absolute, out var u) ? u : null;
            LinkVisibility = Url is null ? Visibility.Collapsed : Visibility.Visible;
            // For example, an ImpactPts of -0.127 becomes "−0.13 pts", and zero shows as "+0.00
            // pts".
            ImpactText = (e.ImpactPts >= 0 ? "+" : "−") + Math.Abs(e.ImpactPts).ToString("0.00") + " pts";
            Magnitude = e.Magnitude;
            Headlines = e.Headlines.Select(h => new HeadlineRow(h)).ToList();
            NewsVisibility = Headlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        public string DateText { get; }
        public string Glyph { get; }
        public WMedia.Brush GlyphBrush { get; }
        public string Title { get; }
        public string Summary { get; }
        public Uri? Url { get; }
        public Visibility LinkVisibility { get; }
        public string ImpactText { get; }
        public string Magnitude { get; }
        public List<HeadlineRow> Headlines { get; }
        public Visibility NewsVisibility { get; }
    }

    sealed class SourceRow
    {
        /// <summary>
        /// Flags without an entry here are shown by their raw key through GetValueOrDefault.
        /// </summary>
        static readonly Dictionary<string, string> FlagNames = new()
        {
            ["conditional"] = "conditional",
            ["other-horizon"] = "shorter horizon",
            ["wide-range"] = "wide range",
            ["bound"] = "bound only",
            ["approximate"] = "approx.",
            ["date-from-citation"] = "date from citation",
            ["all-things-considered"] = "all-things-considered"
        };

        public SourceRow(Source s, double? share)
        {
            var e = s.Latest;
            Name = s.Name;
            Display = e?.Display ?? "–";
            // -1 stands in when the source has no latest estimate or that estimate has no Pct.
            Pct = e?.Pct ?? -1;
            UsedText = e?.Pct is { } p ? $"{p:0.##}%" : "not counted";
            // Undated statements get DateTime.MinValue.
            Date = e?.StatementDate?.ToDateTime(TimeOnly.MinValue) ?? DateTime.MinValue;
            DateText = e?.StatementDate?.ToString("MMM yyyy") ?? "undated";
            Weight = s.Weight;
            WeightText = $"{s.Weight:0.00}";
            // Sources missing from the contributions get a share of 0, and their ShareText shows a
            // dash.
            Share = share ?? 0;
            ShareText = share is { } sh ? $"{sh:P1}" : "–";
            var flags = (e?.Flags ?? new()).Select(f => FlagNames.GetValueOrDefault(f, f)).ToList();
            if (s.Status == "probation") flags.Add("half weight (new)");
            FlagsText = string.Join(", ", flags);
            Status = s.Status;
            // Prefers the estimate's URL, then the source's own, then the Wikipedia page; an
            // invalid result gives null.
            Url = Uri.TryCreate(e?.Url ?? s.Url ?? PublicData.WikiUrl, UriKind.Absolute, out var u) ? u : null;
            // The tooltip lines are the role, the footnote, a blank line, a heading, then one
            // bullet per reason; a null role or a missing footnote is dropped.
            Tip = string.Join("\n", new[]
            {
                s.Role,
                e?.Note is { Length: >0 } n ? "Footnote: " + n : null,
                "", "Why this weight:"
            }.Where(x => x is not null).Concat(s.Reasons.Select(r => "• " + r)));
        }
        public string Name { get; }
        public string Display { get; }
        public double Pct { get; }
        public string UsedText { get; }
        public DateTime Date { get; }
        public string DateText { get; }
        public double Weight { get; }
        public string WeightText { get; }
        public double Share { get; }
        public string ShareText { get; }
        public string FlagsText { get; }
        public string Status { get; }
        public Uri? Url { get; }
        public string Tip { get; }
    }
}
