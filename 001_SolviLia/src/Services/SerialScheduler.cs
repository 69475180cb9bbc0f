using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SolviLia.Services;

/// <summary>
/// Schedules periodic serial commands on a shared COM port.
/// One instance per physical port (or board connection).
///
/// Concurrency design:
///   - Jobs are stored in a ConcurrentDictionary (thread-safe add/remove/read).
///   - Per-job mutable fields (IsPaused, Command, IntervalMs) are
///     marked volatile so background-thread writes are visible without locking.
///   - Register/Pause/Resume/Update/Remove are all lock-free.
///   - Start/Stop use a separate lock for their once-per-lifecycle operations.
/// </summary>
public class SerialScheduler
{
    /// <summary>
    /// Start and Stop swap _cts and _connection together under this lock, so a new loop never
    /// starts with the token of a loop being torn down.
    /// </summary>
    readonly object               _startLock = new();   // serializes Start/Stop only
    readonly ConcurrentDictionary<string, Job> _jobs = new();
    /// <summary>
    /// Volatile so the loop's read at the top of each pass sees a Stop() that set it to null; the
    /// loop exits as soon as it reads null.
    /// </summary>
    volatile BoardConnection?     _connection;
    CancellationTokenSource?      _cts;

    private sealed class Job
    {
        public readonly string      Id;
        public volatile string      Command;
        public volatile int         IntervalMs;
        public readonly int         TimeoutMs;
        public readonly Action<string> Callback;
        public volatile bool        IsPaused;
        /// <summary>If false the firmware emits data without a terminator ([OK]/[ERR]);
        /// the runner uses SendCommandNoTerminator instead.</summary>
        public volatile bool        WaitForTerminator;
        /// <summary>Optional filter: when non-null, per-poll TX/RX logging is suppressed
        /// unless this predicate returns true on the reply. The poll still fires and the
        /// callback still runs every time — only the log is filtered.</summary>
        public readonly Func<string, bool>? HasData;
        // Stopwatch ticks — monotonic, immune to clock skew
        public long                 NextFireAt;
        /// <summary>
        /// Set from fireImmediately. When true, the first run takes the actual start time instead
        /// of NextFireAt as the base for the next interval.
        /// </summary>
        public volatile bool        IsFirstFire;

        public Job(string id, string command, int intervalMs, int timeoutMs,
                   Action<string> callback, long nextFireAt,
                   bool waitForTerminator, bool isFirstFire,
                   Func<string, bool>? hasData)
        {
            Id = id; Command = command; IntervalMs = intervalMs;
            TimeoutMs = timeoutMs; Callback = callback; NextFireAt = nextFireAt;
            WaitForTerminator = waitForTerminator; IsFirstFire = isFirstFire;
            HasData = hasData;
        }
    }

    // ── Public API ──────────────────────────────────────────────────────────

    public void RegisterJob(string jobId, string command,
                            int intervalMs, int timeoutMs,
                            Action<string> callback,
                            bool waitForTerminator = true,
                            bool fireImmediately = false,
                            Func<string, bool>? hasData = null)
    {
        // The job is due on the next dispatcher tick. With fireImmediately the
        // interval after the first run is measured from its actual start.
        var job = new Job(jobId, command, intervalMs, timeoutMs,
                          callback, Stopwatch.GetTimestamp(), waitForTerminator,
                          isFirstFire: fireImmediately, hasData);
        // Single write — ConcurrentDictionary[key] = val is atomic
        _jobs[jobId] = job;
    }

    public void UpdateCommand(string jobId, string command,
                              bool waitForTerminator = true)
    {
        if (_jobs.TryGetValue(jobId, out var j))
        {
            j.Command           = command;
            j.WaitForTerminator = waitForTerminator;
        }
    }

    public void UpdateInterval(string jobId, int intervalMs)
    {
        if (_jobs.TryGetValue(jobId, out var j))
        {
            j.IntervalMs  = intervalMs;
            // Makes the job due on the next loop pass; later fires are spaced by the new interval.
            j.NextFireAt  = Stopwatch.GetTimestamp(); // force immediate fire at new rate
        }
    }

    public void PauseJob(string jobId)
    {
        if (_jobs.TryGetValue(jobId, out var j)) j.IsPaused = true;
    }

    public void ResumeJob(string jobId)
    {
        if (_jobs.TryGetValue(jobId, out var j))
        {
            // NextFireAt is written before the volatile IsPaused write, so a loop that reads the
            // job as unpaused also sees the fresh fire time.
            j.NextFireAt = Stopwatch.GetTimestamp();
            j.IsPaused   = false;
        }
    }

    /// <summary>Delays the next fire time of a job without changing its paused state.</summary>
    public void DelayJob(string jobId, int delayMs)
    {
        if (_jobs.TryGetValue(jobId, out var j))
        {
            // Stopwatch timestamps count in Frequency units. With Frequency 10,000,000 there are
            // 10,000 ticks per ms, so delayMs 250 adds 2,500,000 ticks.
            double ticksPerMs = Stopwatch.Frequency / 1000.0;
            j.NextFireAt = Stopwatch.GetTimestamp() + (long)(delayMs * ticksPerMs);
        }
    }

    public void RemoveJob(string jobId)
    {
        // A job already taken into the loop's due-list snapshot still fires once more after
        // removal.
        _jobs.TryRemove(jobId, out _);
    }

    /// <summary>
    /// Pauses all active jobs. Returns the set of job IDs that were already paused so the
    /// caller can resume only the others (and leave intentionally-paused jobs untouched).
    /// </summary>
    public HashSet<string> PauseAll()
    {
        // The already-paused IDs are collected before the pause loop; after it every job reads as
        // paused and that difference is gone.
        var paused = _jobs.Values.Where(j => j.IsPaused).Select(j => j.Id).ToHashSet();
        foreach (var j in _jobs.Values) j.IsPaused = true;
        return paused;
    }

    /// <summary>
    /// Resumes all jobs that are not in <paramref name="keepPaused"/>.
    /// Pass the set returned by the corresponding PauseAll() call to restore the
    /// exact pre-pause state of intentionally-paused jobs.
    /// </summary>
    public void ResumeAll(IReadOnlySet<string>? keepPaused = null)
    {
        foreach (var j in _jobs.Values)
        {
            // A null set resumes every job. Each resumed job is due on the next pass.
            if (keepPaused == null || !keepPaused.Contains(j.Id))
            {
                j.NextFireAt = Stopwatch.GetTimestamp();
                j.IsPaused   = false;
            }
        }
    }

    /// <summary>
    /// Starts the dispatch loop for the given connection.
    /// If already running, cancels the current loop and starts fresh.
    /// </summary>
    public void Start(BoardConnection connection)
    {
        lock (_startLock)
        {
            // Cancelling first makes the previous loop exit at its next token check instead of
            // running alongside the new one.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts        = null;
            _connection = connection;
            // The lambda captures this local token, not the _cts field, so each loop watches only
            // its own cancellation.
            var cts     = new CancellationTokenSource();
            _cts        = cts;
            _ = Task.Run(() => RunLoopAsync(cts.Token));
        }
    }

    /// <summary>Stops the dispatch loop. Safe to call at any time.</summary>
    public void Stop()
    {
        lock (_startLock)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts        = null;
            _connection = null;
        }
    }

    // ── Dispatch loop ───────────────────────────────────────────────────────

    private async Task RunLoopAsync(CancellationToken ct)
    {
        double ticksPerMs = Stopwatch.Frequency / 1000.0;

        while (!ct.IsCancellationRequested)
        {
            // Bail immediately if the connection is gone.
            // Takes a snapshot of _connection so a concurrent Stop() can't null
            // it out while we're dispatching.
            var conn = _connection;
            // A null connection ends the loop for good. Only another Start() runs jobs again.
            if (conn is null) break;

            long now = Stopwatch.GetTimestamp();

            // ── Dispatch due jobs ──────────────────────────────────────────
            // Snapshot the due jobs to avoid modifying the dictionary while iterating.
            foreach (var job in _jobs.Values.Where(j =>
                         !j.IsPaused && j.NextFireAt <= now).ToList())
            {
                // Stop takes effect between jobs. A send that is already running still waits out
                // its own timeout.
                if (ct.IsCancellationRequested) break;

                // First fire: take the current time as the start so the interval
                // is measured from actual execution start, not from registration time.
                long jobStart;
                if (job.IsFirstFire)
                {
                    jobStart            = Stopwatch.GetTimestamp();
                    job.IsFirstFire     = false;
                } else {
                    // Basing the next fire on the scheduled time, not on now, keeps the send
                    // duration from shifting the cadence.
                    jobStart            = job.NextFireAt;
                    // NextFireAt will be recalculated after execution (below).
                }

                bool useFilter = job.HasData != null;
                string resp;
                try
                {
                    resp = job.WaitForTerminator
                        ? conn.Serial.SendCommand(job.Command, job.TimeoutMs, logTxRx: !useFilter)
                        : conn.Serial.SendCommandNoTerminator(job.Command, job.TimeoutMs, logTxRx: !useFilter);
                }
                catch { continue; }

                // Suppress per-poll TX/RX logging when the job has a HasData filter
                // and the reply contains no interesting data. Only log cycles that
                // actually carry data.
                if (useFilter)
                {
                    bool hasData;
                    // A filter that throws counts as "no data", so the reply is just not logged.
                    try { hasData = job.HasData!(resp); } catch { hasData = false; }
                    if (hasData)
                    {
                        conn.Serial.AppendLog("TX: " + job.Command);
                        conn.Serial.AppendLog("RX: " + resp);
                    }
                }

                // ── Schedule next fire ──
                // NextFireAt = jobStart + interval keeps a fixed cadence between starts.
                // The guard keeps the next fire at least 10 ms in the future when
                // earlier jobs in this enumeration consumed the full interval.
                long intervalTicks = (long)(job.IntervalMs * ticksPerMs);
                long nextFire      = jobStart + intervalTicks;
                long guardLimit    = Stopwatch.GetTimestamp() + (long)(10 * ticksPerMs);
                // Example: interval 100 ms, jobStart at 0 ms. If the send ends at 30 ms, the next
                // fire is at 100 ms. If earlier jobs pushed the clock to 150 ms, the next fire is
                // max(100, 160) = 160 ms.
                job.NextFireAt     = Math.Max(nextFire, guardLimit);

                // Callback is invoked after NextFireAt is updated; its exceptions
                // are swallowed so they never stop the loop.
                try { job.Callback(resp); } catch { }
            }

            // ── Compute sleep until next earliest job ──
            // Re-sample `now` instead of using the snapshot: under heavy per-tick
            // work the stale snapshot could compute sleepTicks ≤ 0 and the loop
            // would re-dispatch immediately without yielding.
            long sleepT = Stopwatch.GetTimestamp() + (long)(50 * ticksPerMs);
            // The wait ends at the earliest unpaused job or 50 ms from now, whichever is sooner.
            // Jobs registered or resumed meanwhile are picked up within that window.
            foreach (var job in _jobs.Values)
                if (!job.IsPaused && job.NextFireAt < sleepT)
                    sleepT = job.NextFireAt;

            long sleepTicks = sleepT - Stopwatch.GetTimestamp();
            // When a job is already overdue, the loop starts the next pass without awaiting.
            if (sleepTicks > 0)
            {
                // The tick count is truncated to whole ms with a floor of 1. For example, 0.4 ms
                // becomes 1 ms, so the loop still yields.
                int sleepMs = Math.Max(1, (int)(sleepTicks / ticksPerMs));
                try { await Task.Delay(sleepMs, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
