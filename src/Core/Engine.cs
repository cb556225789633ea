/*
 * Keeps the app's saved state and runs two kinds of jobs over it. The update job fetches
 * Wikipedia's estimate table and news headlines, reconciles the table rows into sources, pools the
 * counting estimates and appends a history point. The weekly review job moves sources off
 * probation and summarises the week. RunAsync lets one job run at a time, records the job's
 * warning or error, and saves the state when the job ends. All access to the state happens under
 * one lock, and network fetches finish before that lock is taken, so it is never held across an
 * await.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace PDoomTray.Core;

/// <summary>
/// Owns the state and the update/review tasks. Runs on a background task;
/// raises <see cref="Changed"/> after every modification. UI marshals the event
/// to its dispatcher before touching anything.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// Loaded once in the constructor; every later read or write goes through _gate.
    /// </summary>
    private readonly AppState _state;
    private readonly object _gate = new();
    /// <summary>
    /// Count of one, so at most one RunAsync job holds it at a time.
    /// </summary>
    private readonly SemaphoreSlim _runLock = new(1, 1);

    public AppSettings Settings { get; private set; }
    public event System.Action Changed;
    /// <summary>
    /// Null means idle; Busy is derived from it.
    /// </summary>
    public string BusyText { get; private set; }
    public bool Busy => BusyText != null;

    public Engine()
    {
        _state = Store.LoadState();
        Settings = Store.LoadSettings();
        // The curated roster is merged at construction, before any job can run.
        lock (_gate) SyncCurated(System.DateTimeOffset.Now); // curated roster always current
    }

    /// <summary>Snapshot under the lock - never hand out the live object.</summary>
    public T Read<T>(System.Func<AppState, T> f) { lock (_gate) return f(_state); }

    /// <summary>
    /// Replaces the settings, saves them and raises Changed; UpdateSettings below edits in place
    /// and saves without raising Changed.
    /// </summary>
    public void SaveSettings(AppSettings s) { Settings = s; Store.SaveSettings(s); Changed?.Invoke(); }
    public void UpdateSettings(System.Action<AppSettings> change) { change(Settings); Store.SaveSettings(Settings); }

    /// <summary>True if the task ran; false if another run is in flight.</summary>
    public async Task<bool> RunAsync(JobKind kind, string trigger, CancellationToken ct = default)
    {
        // A zero timeout makes a second trigger return false at once instead of queueing. An
        // already-cancelled token throws here, before busy text is set.
        if (!await _runLock.WaitAsync(0, ct)) return false;
        try
        {
            SetBusy(kind == JobKind.Review ? "Running the weekly review…" : "Updating from public sources…");
            string warning; try
            {
                // Review always returns null. An update returns warning text when it completed in
                // a degraded way, so state can change while this method still returns false.
                warning = kind == JobKind.Review ? Review() : await UpdateAsync(trigger, ct);
                // The error time is cleared together with the message when the run produced no
                // warning.
                lock (_gate) { _state.LastError = warning; _state.LastErrorTime = warning == null ? null : System.DateTimeOffset.Now; }
                return warning == null;
            }
            // A request's own timeout is a TaskCanceledException too; only the caller's cancellation
            // passes through.
            catch (Exception ex) when (ex is not System.OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Only cancellation by the caller escapes this filter; it is neither logged nor
                // recorded, but the state is still saved by the finally block.
                Log.Write($"{kind} failed: {ex}");
                lock (_gate) { _state.LastError = Friendly(ex); _state.LastErrorTime = System.DateTimeOffset.Now; }
                return false;
            }
            finally { lock (_gate) Store.SaveState(_state); }
        }
        finally
        {
            // Busy text is cleared, raising Changed, before the run slot is released.
            SetBusy(null);
            _runLock.Release();
        }
    }

    /// <summary>Minimum number of estimates before the first reconstructed point is recorded.</summary>
    private const int MinReconstructInputs = 10;

    // ---- update ----

    private async Task<string> UpdateAsync(string trigger, CancellationToken ct)
    {
        var now = System.DateTimeOffset.Now;
        // A copy made under the lock is passed to the headline fetch and later stored back as the
        // state's map, replacing the old one.
        var etags = Read(s => new System.Collections.Generic.Dictionary<string, string>(s.FeedETags));

        // Fetch everything before taking the lock. News and Wikipedia independently degrade.
        var wikiTask = PublicData.FetchWikipediaAsync(now, ct);
        // Both fetches are started before either is awaited, so they run concurrently.
        var newsTask = PublicData.FetchHeadlinesAsync(now, etags, ct);

        string warning = null;
        PublicData.WikiRevision rev = null;
        // A Wikipedia failure does not stop the update: rev stays null and the pooled value is
        // computed from the estimates already stored.
        try { rev = await wikiTask; } catch (Exception ex) when (ex is not System.OperationCanceledException || !ct.IsCancellationRequested) { Log.Write("Wikipedia: " + ex); warning = "Couldn't reach Wikipedia, so this update used the last known estimates."; }

        // A fault from the headline task is not caught here, so it ends the update through
        // RunAsync's handler.
        var news = await newsTask;

        List<WikiRow> rows = null;
        var already = Read(s => s.WikiRevisionId);
        // An unchanged revision id leaves rows null, so the stored estimates are neither
        // reconciled nor touched.
        if (rev != null && rev.Id != already)
        {
            // Only a FormatException is turned into a warning; any other parse exception ends the
            // run.
            try { rows = WikiTable.Parse(rev.Wikitext); }
            catch (System.FormatException ex) { warning = "Wikipedia's page layout changed and couldn't be read; kept the previous estimates. " + ex.Message; }
        }

        lock (_gate)
        {
            MergeHeadlines(news, now);
            _state.FeedETags = etags;

            // No revision has ever been applied: new rows go straight to active and raise no "new"
            // events.
            var bootstrap = _state.WikiRevisionId == null;
            var changes = new List<Change>();
            if (rows != null)
            {
                var wikiCount = _state.Sources.Count(s => s.Origin == "wikipedia" && s.Counts);
                // Guards against a truncated table. With 40 counting Wikipedia sources, at least
                // 28 rows are needed, and 15 is required in every case. On rejection the revision
                // id is not stored, so the next update parses the same revision again.
                if (rows.Count < 15 || (wikiCount > 0 && rows.Count < wikiCount * 0.7))
                    warning = $"Wikipedia's table looked incomplete ({rows.Count} rows), so the previous estimates were kept.";
                else
                {
                    changes = Reconcile(rows, now, bootstrap);
                    _state.WikiRevisionId = rev.Id;
                    _state.WikiRevisionTime = rev.Time;
                }
            }

            var inputs = Aggregator.Inputs(_state);
            // A null pooled result fails the run, and the earlier warning is preferred as the
            // message.
            var result = Aggregator.Compute(inputs, now)
                ?? throw new System.InvalidOperationException(
                    warning ?? "No estimates could be read yet. The next update will try again.");

            // The first applied table produces no changes, so history is back-filled instead;
            // every other run logs one event per change.
            if (bootstrap && changes.Count == 0 && _state.WikiRevisionId != null) Reconstruct(now);
            else foreach (var c in changes) LogEvent(c, inputs, result, now);

            // Each successful update appends a point even if the value did not move.
            _state.History.Add(new HistoryPoint { Time = now, Value = result.Value, Low = result.Low, High = result.High, Trigger = trigger });
            _state.Latest = Summary.Build(_state, result, now);
            _state.LastUpdate = now;
            Log.Write($"Update ok: {result.Value:0.00}% from {inputs.Count} estimates, {changes.Count} changes, {news.Count} headlines" + (warning == null ? "" : " (warning: " + warning + ")"));
        }

        // Raised after the lock is released.
        Changed?.Invoke();
        return warning;
    }

    private List<Change> Reconcile(List<WikiRow> rows, System.DateTimeOffset now, bool bootstrap)
    {
        var changes = new List<Change>();
        var seen = new System.Collections.Generic.HashSet<string>();
        foreach (var wr in rows)
        {
            // "A. B. Example (2023)" becomes "a-b-example-2023"; this slug is the id that matches
            // rows to stored sources.
            var id = Slug(wr.Name);
            // Names that slug alike are treated as one source, and the first row is kept.
            if (!seen.Add(id)) continue; // some entries have two lines; first copy wins
            var parsed = ValueParser.Parse(wr.ValueText);
            var est = new Estimate
            {
                Display = wr.ValueText, Pct = parsed.Pct, Shape = parsed.Shape, Flags = parsed.Flags.ToList(),
                Note = wr.Note, StatementDate = wr.Date, Url = wr.Url, Recorded = now,
            };
            if (wr.DateFromCitation) est.Flags.Add("date-from-citation");
            Rules.FlagFromNote(est);

            var src = _state.Sources.FirstOrDefault(s => s.Id == id);
            if (src == null)
            {
                // Later sources start on a 28-day probation; bootstrap sources are active at once.
                src = new Source { Id = id, Name = wr.Name, Kind = "person", Origin = "wikipedia", Role = wr.Role, Url = wr.Url, Added = now };
                src.Status = bootstrap ? "active" : "probation";
                src.ProbationUntil = bootstrap ? null : now.AddDays(28);
                src.Estimates.Add(est);
                _state.Sources.Add(src);
                if (!bootstrap) changes.Add(new Change("new", src, null, null));
            }
            else
            {
                // A row without a URL keeps the source's stored URL.
                src.Name = wr.Name; src.Role = wr.Role; src.Url = wr.Url ?? src.Url;
                var prev = src.Latest;
                // A retired source that reappears gets a fresh estimate and a new probation
                // period, and is reported as "new".
                if (src.Status == "retired")
                {
                    // Came back - start the probation clock over.
                    src.Status = "probation"; src.ProbationUntil = now.AddDays(28);
                    src.Estimates.Add(est);
                    changes.Add(new Change("new", src, null, "retired"));
                }
                else if (prev == null || !prev.SameAs(est))
                {
                    // An estimate that differs in any way SameAs checks is stored, but a "revised"
                    // event is raised only when the displayed text changed.
                    src.Estimates.Add(est);
                    if (prev == null || prev.Display != est.Display) changes.Add(new Change("revised", src, prev, null));
                }
                else
                {
                    // An identical estimate is not duplicated; only its note, flags and URL are
                    // refreshed in place.
                    prev.Note = est.Note; prev.Flags = est.Flags; prev.Url = est.Url ?? prev.Url;
                }
            }
            Rules.Apply(src);
        }
        // Anything from Wikipedia we haven't seen is gone. Archive, never delete.
        foreach (var src in _state.Sources.Where(s => s.Origin == "wikipedia" && s.Status != "retired" && !seen.Contains(s.Id)).ToList())
        {
            // The previous status is kept in the change so LogEvent can restore the source at its
            // old weight.
            var before = src.Status; src.Status = "retired";
            changes.Add(new Change("removed", src, null, before));
        }
        return changes;
    }

    /// <summary>
    /// Impact is found by recomputing the pool with this source's current input replaced by its
    /// earlier state. For example, a current value of 12.4 against 12.0 without the change gives
    /// +0.4, which is "moderate". A "new" source re-adds nothing, so the impact is simply the
    /// effect of adding it.
    /// </summary>
    private void LogEvent(Change c, List<Aggregator.Input> inputs, Aggregator.Result result, System.DateTimeOffset now)
    {
        // Impact: how far the pooled value moved because of THIS change, holding everything else.
        var without = inputs.Where(i => i.Source.Id != c.Source.Id).ToList();
        // The previous estimate is restored with the flag set from whether the source is on
        // probation now.
        if (c.Kind == "revised" && c.Previous?.Pct != null)
            without.Add(new Aggregator.Input(c.Source, c.Previous, c.Source.Status == "probation"));
        // The latest estimate is re-added using the status the source had before the change.
        if (c.Kind is "removed" or "probation-ended" && c.Source.Latest?.Pct != null)
            without.Add(new Aggregator.Input(c.Source, c.Source.Latest, c.PreviousStatus == "probation"));
        var beforeResult = Aggregator.Compute(without, now);
        // If nothing could be pooled without this change, the impact is reported as zero.
        var impact = beforeResult != null ? result.Value - beforeResult.Value : 0;

        var note = c.Source.Latest?.Note; var stated = c.Source.Latest?.StatementDate;
        var footnote = note is { Length: > 0 } ? $" Footnote: {note}." : "";
        var dated = stated.HasValue ? $" Stated {stated:MMM d, yyyy}." : "";
        // The fallback arm covers "probation-ended".
        var (title, summary) = c.Kind switch
        {
            "new" => ($"New estimate: {c.Source.Name}, {c.Source.Latest?.Display}", c.Source.Role + "." + dated + footnote + (c.Source.Status == "probation" ? " Counts at half weight for its first four weeks." : "")),
            "revised" => ($"Revised: {c.Source.Name}, {c.Previous?.Display ?? "?"} → {c.Source.Latest?.Display}", c.Source.Role + "." + dated + footnote),
            "removed" => ($"Removed: {c.Source.Name} ({c.Source.Latest?.Display})", "No longer listed in Wikipedia's P(doom) table, so it no longer counts."),
            _ => ($"Now counts in full: {c.Source.Name} ({c.Source.Latest?.Display})", "Finished its four weeks at half weight."),
        };
        // Magnitude bands: 1.0 points or more is major, 0.3 or more is moderate, anything smaller
        // is minor. Zero impact counts as upward.
        _state.Events.Add(new DoomEvent
        {
            Date = now, Kind = c.Kind, SourceId = c.Source.Id, Title = title, Summary = summary.Trim(),
            Url = c.Source.Latest?.Url ?? PublicData.WikiUrl,
            ImpactPts = impact, Direction = impact >= 0 ? 1 : -1,
            Magnitude = Math.Abs(impact) >= 1.0 ? "major" : Math.Abs(impact) >= 0.3 ? "moderate" : "minor",
            Headlines = RecentHeadlines(now, 3),
        });
    }

    /// <summary>Back-fills monthly history from the statement dates of the estimates on record.</summary>
    private void Reconstruct(System.DateTimeOffset now)
    {
        // Earlier reconstructed points are removed first, so running this again does not duplicate
        // them.
        _state.History.RemoveAll(h => h.Reconstructed);
        // Walk month by month from the earliest statement we have.
        var first = _state.Sources.SelectMany(s => s.Estimates).Where(e => e.StatementDate.HasValue)
            .Select(e => e.StatementDate!.Value).ToList();
        if (first.Count == 0) return;
        var start = first.Min();
        // Starts on the first of the month after the earliest statement: an earliest date of March
        // 15 gives April 1, in now's offset.
        var t = new System.DateTimeOffset(new System.DateTime(start.Year, start.Month, 1).AddMonths(1), now.Offset);
        // Back-filling never reaches more than six years back.
        if (t < now.AddYears(-6)) t = now.AddYears(-6);
        var points = new List<HistoryPoint>();
        // Stops a day short of now so it does not overlap the point the update itself records.
        while (t < now.AddDays(-1))
        {
            var inputs = Aggregator.InputsAsOf(_state, t);
            // Only leading months are skipped for having too few inputs; once a point exists,
            // later sparse months are still computed.
            if (points.Count == 0 && inputs.Count < MinReconstructInputs) { t = t.AddMonths(1); continue; } // too sparse to be meaningful
            var r = Aggregator.Compute(inputs, t);
            if (r != null) points.Add(new HistoryPoint { Time = t, Value = r.Value, Low = r.Low, High = r.High, Trigger = "reconstructed" });
            t = t.AddMonths(1);
        }
        // Reconstructed points go ahead of all existing history.
        _state.History.InsertRange(0, points);
    }

    // ---- weekly review ----

    private string Review()
    {
        var now = System.DateTimeOffset.Now;
        lock (_gate)
        {
            SyncCurated(now);
            Aggregator.Inputs(_state);

            // Graduate probation sources.
            var graduated = _state.Sources.Where(s => s.Status == "probation" && s.ProbationUntil <= now).ToList();
            // Probation ends when its end time has passed; the end time is cleared.
            foreach (var s in graduated) { s.Status = "active"; s.ProbationUntil = null; }
            foreach (var s in _state.Sources) Rules.Apply(s);

            var inputs = Aggregator.Inputs(_state);
            var result = Aggregator.Compute(inputs, now);
            // With nothing to pool, only the review time is recorded; no summary, point or Changed
            // event is produced.
            if (result == null) { _state.LastReview = now; return null; }

            // Log one event per source finishing probation.
            foreach (var s in graduated) LogEvent(new Change("probation-ended", s, null, "probation"), inputs, result, now);

            // Summarise the week
            var week = _state.Events.Where(e => e.Date > now.AddDays(-7)).ToList();
            // The baseline is the newest live point that is at least a week old.
            var before = _state.History.LastOrDefault(h => !h.Reconstructed && h.Time <= now.AddDays(-7));
            _state.LastReviewSummary = $"This week: {CountOfKind(week, "new")} new, {CountOfKind(week, "revised")} revised and {CountOfKind(week, "removed")} removed estimates; " +
                $"{graduated.Count} {(graduated.Count == 1 ? "source" : "sources")} finished probation." +
                (before == null ? "" : $" The pooled value moved from {before.Value:0.0}% to {result.Value:0.0}%.");

            // Record the review's own reading when it differs from the last point
            var last = _state.History.LastOrDefault();
            // Differences of 0.001 or less count as the same reading and add no point.
            if (last == null || Math.Abs(last.Value - result.Value) > 0.001)
                _state.History.Add(new HistoryPoint { Time = now, Value = result.Value, Low = result.Low, High = result.High, Trigger = "review" });
            _state.Latest = Summary.Build(_state, result, now);
            _state.LastReview = now;
            Log.Write("Review ok: " + _state.LastReviewSummary);
        }
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Merge the curated roster into existing sources by id, keeping each existing
    /// source's 'Added' date and history, and adding the curated estimate only when
    /// it differs from the latest one on record.
    /// </summary>
    private void SyncCurated(System.DateTimeOffset now)
    {
        // The roster is built anew with the current time on every call.
        foreach (var fresh in CuratedSources.Create(now))
        {
            var existing = _state.Sources.FirstOrDefault(s => s.Id == fresh.Id);
            if (existing is null)
            {
                // Unknown ids are added as they are, estimates included.
                _state.Sources.Add(fresh);
                continue;
            }
            existing.Name = fresh.Name;
            existing.Role = fresh.Role;
            existing.Url = fresh.Url;
            existing.Kind = fresh.Kind;
            existing.Expertise = fresh.Expertise;
            existing.TrackRecord = fresh.TrackRecord;
            existing.Methodology = fresh.Methodology;
            existing.Independence = fresh.Independence;
            // Add the curated estimate only when it differs from the latest one
            if (existing.Latest is null || !existing.Latest.SameAs(fresh.Latest))
                existing.Estimates.Add(fresh.Latest);
            // Rules run after each merge, whether or not an estimate was added.
            Rules.Apply(existing);
        }
    }

    /// <summary>
    /// A headline is skipped if its URL or story matches any stored one, including ones added
    /// earlier in this same loop. The list is then cut to the last 14 days, newest first, at most
    /// 80 items.
    /// </summary>
    private void MergeHeadlines(List<Headline> fresh, System.DateTimeOffset now)
    {
        foreach (var h in fresh)
            if (!_state.Headlines.Any(x => x.Url == h.Url || PublicData.SameStory(x.Title, h.Title)))
                _state.Headlines.Add(h);
        _state.Headlines = _state.Headlines.Where(h => h.Date > now.AddDays(-14))
            .OrderByDescending(h => h.Date).Take(80).ToList();
    }

    /// <summary>
    /// Draws n headlines from the last three days.
    /// </summary>
    private List<Headline> RecentHeadlines(System.DateTimeOffset now, int n) =>
        PublicData.Diverse(_state.Headlines.Where(h => h.Date > now.AddDays(-3)), n, 1);

    private void SetBusy(string text) { BusyText = text; Changed?.Invoke(); }

    private static string Friendly(Exception ex)
    {
        // Network failures and request timeouts share one message; other errors show their own
        // text.
        if (ex is HttpRequestException or TaskCanceledException) return "Couldn't reach the internet. Will try again later.";
        var m = ex.Message;
        // Messages over 240 characters are cut to 240 and end with an ellipsis.
        return m.Length > 240 ? m[..240] + "…" : m;
    }

    private static string Slug(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
    internal static string CountOfKind(List<DoomEvent> evs, string kind) => evs.Count(e => e.Kind == kind).ToString();

    /// <summary>
    /// Previous is set only for "revised"; PreviousStatus holds the status the source had before a
    /// return from retirement, removal or the end of probation.
    /// </summary>
    private sealed record Change(string Kind, Source Source, Estimate Previous, string PreviousStatus);
}
