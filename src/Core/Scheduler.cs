/*
 * Keeps update and weekly review jobs on a timetable of configured local hours. Due compares the
 * engine's last update and review times with the most recent slots. Arm points a one-shot timer at
 * the earliest due moment, within limits set by a quiet period and a minimum delay. TickAsync runs
 * the jobs, parks itself while offline or on low battery, and backs off after failures. Power,
 * clock and network events re-arm the timer. The failure count, quiet time and waiting flags are
 * shared between timer callbacks and event handlers.
 */
namespace PDoomTray.Core;

using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>
/// Runs updates at the configured local times, but catches up if a slot was
/// missed (laptop asleep, PC off), retries quietly, and speeds up again after
/// wake/network events. All decisions live in Due().
/// </summary>
public sealed class Scheduler : IDisposable
{
    static readonly TimeSpan WakeGrace = TimeSpan.FromMinutes(2);   // let the network settle
    static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(45);
    const int MaxRetries = 3;

    readonly Engine _engine;
    readonly System.Threading.Timer _timer;
    /// <summary>
    /// Consecutive failed ticks; reset on success or once MaxRetries is exceeded.
    /// </summary>
    int _failures;
    /// <summary>
    /// While this lies in the future, Arm never targets an earlier time.
    /// </summary>
    DateTimeOffset? _quietUntil;
    /// <summary>
    /// Set when a tick finds no network; only OnNetworkChanged clears it.
    /// </summary>
    bool _waitingForNetwork;
    /// <summary>
    /// Set on a low-battery deferral; only OnPowerModeChanged clears it, on return to mains power.
    /// </summary>
    bool _waitingForPower;

    /// <summary>
    /// The target before the 12-hour cap; null while parked waiting for the network.
    /// </summary>
    public DateTimeOffset? NextRun { get; private set; }

    public Scheduler(Engine engine)
    {
        _engine = engine;
        // Created disarmed; Start or an event arms it, and the returned task is discarded.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.TimeChanged += OnTimeChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
    }

    public void Start()
    {
        // First run right away if there is no data yet; otherwise wait for a slot.
        Arm(_engine.Read(s => s.LastUpdate) is null ? TimeSpan.FromSeconds(3) : WakeGrace);
    }

    /// <summary>Is an update or a review due at <paramref name="now"/>?</summary>
    public (bool Update, bool Review, DateTimeOffset NextSlot, DateTimeOffset ReviewSlot) Due(DateTimeOffset now)
    {
        var s = _engine.Settings;
        var (lastUpdate, lastReview) = _engine.Read(st => (st.LastUpdate, st.LastReview));

        var prev = PreviousSlot(now, s);
        var next = NextSlot(now, s);
        var prevReview = PreviousReviewSlot(now, s);
        var nextReview = prevReview.AddDays(7);

        // Example with hours 7 and 19: at 10:00 the previous slot is today 07:00, so a last update
        // at 20:00 yesterday makes the update due.
        var update = lastUpdate is null || lastUpdate < prev;
        var review = lastReview is null || lastReview < prevReview;
        return (update, review, next, nextReview);
    }

    void Arm(TimeSpan? minDelay = null)
    {
        var now = DateTimeOffset.Now;
        var (update, review, next, nextReview) = Due(now);

        // Fires now if anything is due, otherwise at the earlier of the next update slot and the
        // next review slot.
        var target = update || review ? now : (next < nextReview ? next : nextReview);

        // The quiet period and minimum delay can only move the target later.
        if (_quietUntil is { } q && q > now && target < q) target = q;
        if (minDelay is { } d && target < now + d) target = now + d;

        NextRun = target;
        var wait = target - now;
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        if (wait > TimeSpan.FromHours(12)) wait = TimeSpan.FromHours(12); // re-check periodically
        // One-shot: the period is infinite, so each tick must re-arm.
        _timer.Change(wait, Timeout.InfiniteTimeSpan);
    }

    async Task TickAsync()
    {
        var now = DateTimeOffset.Now;
        var (update, reviewDue, _, _) = Due(now);

        if (_quietUntil is { } q && q > now) { Arm(); return; }
        // This path also handles wake-ups caused by the 12-hour cap, when nothing is due yet.
        if (!update && !reviewDue) { Arm(); return; }

        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            _waitingForNetwork = true;
            // While parked, no timer is pending.
            _timer.Change(Timeout.Infinite, Timeout.Infinite); // resume on NetworkAvailabilityChanged
            NextRun = null;
            return;
        }

        if (OnLowBattery())
        {
            _waitingForPower = true;
            // Tries again in two hours, sooner if mains power returns.
            Arm(TimeSpan.FromHours(2));
            return;
        }

        // The update runs whenever the tick gets this far, even if only the review is due. ok is
        // true only if every job run succeeds.
        var ok = await _engine.RunAsync(JobKind.Update, "scheduled");
        if (reviewDue)
        {
            var okReview = await _engine.RunAsync(JobKind.Review, "review");
            ok &= okReview;
        }

        if (ok)
        {
            _failures = 0;
            _quietUntil = null;
        }
        else if (++_failures <= MaxRetries)
        {
            _quietUntil = DateTimeOffset.Now + RetryAfterFailure;
        }
        else
        {
            _failures = 0;
            _quietUntil = NextSlot(DateTimeOffset.Now, _engine.Settings); // until the next real slot
        }
        Arm(TimeSpan.FromMinutes(1)); // never busy-loop
    }

    bool OnLowBattery()
    {
        // BatteryLifePercent is a 0–1 fraction, so 0.15 becomes 15 and defers the run when the
        // setting is 20.
        var st = SystemInformation.PowerStatus;
        return st.PowerLineStatus == PowerLineStatus.Offline && st.BatteryLifePercent >= 0
               && st.BatteryLifePercent * 100 < _engine.Settings.DeferBelowBatteryPct;
    }

    /// <summary>Call when online state or source list changes; run again soon if something is overdue.</summary>
    public void Reschedule() => Arm(TimeSpan.FromSeconds(5));

    void OnPowerModeChanged(object s, PowerModeChangedEventArgs e)
    {
        // After resume, waits WakeGrace so the network can reconnect before a run.
        if (e.Mode == PowerModes.Resume) Arm(WakeGrace);
        else if (e.Mode == PowerModes.StatusChange && _waitingForPower
                 && SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online)
        { _waitingForPower = false; Arm(TimeSpan.FromSeconds(30)); }
    }

    /// <summary>
    /// A clock change makes the pending wait stale, so slots are recomputed.
    /// </summary>
    void OnTimeChanged(object s, EventArgs e) => Arm(TimeSpan.FromSeconds(30));

    void OnNetworkChanged(object s, NetworkAvailabilityEventArgs e)
    {
        // Acts only when a tick has parked for the network.
        if (e.IsAvailable && _waitingForNetwork) { _waitingForNetwork = false; Arm(TimeSpan.FromSeconds(30)); }
    }

    /// <summary>
    /// Returns the latest slot at or before now, checking today and then yesterday. With hours 7
    /// and 19 at 03:00, it returns yesterday 19:00.
    /// </summary>
    static DateTimeOffset PreviousSlot(DateTimeOffset now, AppSettings s)
    {
        var hours = Hours(s);
        for (var d = 0; d <= 1; d++)
        {
            var day = now.Date.AddDays(-d);
            foreach (var h in hours.Reverse())
            {
                // The date carries no offset, so the local offset applies, which keeps slots in
                // local time.
                var t = new DateTimeOffset(day.AddHours(h));
                if (t <= now) return t;
            }
        }
        return now.AddDays(-1);
    }

    /// <summary>
    /// Returns the first slot after now, checking today and then tomorrow. With hours 7 and 19 at
    /// 20:00, it returns tomorrow 07:00.
    /// </summary>
    static DateTimeOffset NextSlot(DateTimeOffset now, AppSettings s)
    {
        var hours = Hours(s);
        for (var d = 0; d <= 1; d++)
        {
            var day = now.Date.AddDays(d);
            foreach (var h in hours)
            {
                var t = new DateTimeOffset(day.AddHours(h));
                if (t > now) return t;
            }
        }
        return now.AddHours(12);
    }

    static DateTimeOffset PreviousReviewSlot(DateTimeOffset now, AppSettings s)
    {
        // Days since the last review weekday. With ReviewDay Sunday and now Wednesday, this is 3.
        // If today is the review day but before ReviewHour, the slot falls back a week.
        var daysBack = ((int)now.DayOfWeek - (int)s.ReviewDay + 7) % 7;
        var t = new DateTimeOffset(now.Date.AddDays(-daysBack).AddHours(s.ReviewHour));
        return t <= now ? t : t.AddDays(-7);
    }

    static int[] Hours(AppSettings s)
    {
        // Keeps hours in 0–23, removes duplicates and sorts them; if none remain, 07:00 and 19:00
        // are used.
        var h = (s.UpdateHours ?? [])
            .Where(x => x is >= 0 and < 24).Distinct().OrderBy(x => x).ToArray();
        return h.Length == 0 ? [7, 19] : h;
    }

    public void Dispose()
    {
        // SystemEvents and NetworkChange are static, so the handlers must be removed or they keep
        // firing after disposal.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.TimeChanged -= OnTimeChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _timer.Dispose();
    }
}
