/*
 * Keeps a small key=value record of the current run in the log folder, and on the next launch
 * explains in the log how the previous run ended. Begin reads the old record before it writes its
 * own Running record. A background task then logs how the process was started and reports the
 * previous run if another pid wrote it. After that it enters a one-minute heartbeat that rewrites
 * the record, notices sleep gaps, logs start phases after five minutes and logs resource health
 * every thirty. MarkExiting, MarkClosed and NoteCrash set the shared _ending flag and write a
 * final state, and every write goes through Write under Gate. Start phases are collected
 * separately under PhaseGate and logged once.
 */
using ServiceLib.Common;

namespace ServiceLib;

/// <summary>
/// Trail of runs. The process keeps a record file of its own: it writes a record when it starts, a heartbeat while it
/// is alive, and a record when it begins to close, is closed or crashes. The next launch reads that record and explains
/// in the log how the previous run ended. The run also logs the phases its start took, once.
/// </summary>
public static class GardarexRunTrail
{
    /// <summary>
    /// Heartbeat period; the loop also reads a gap of more than three beats (three minutes) as
    /// sleep.
    /// </summary>
    static readonly TimeSpan Beat = TimeSpan.FromMinutes(1);
    static readonly TimeSpan HealthEvery = TimeSpan.FromMinutes(30);
    static readonly object Gate = new();
    /// <summary>
    /// Set once under Gate: it makes Begin run only once, and TryWrite refuses to write until Begin
    /// has captured _started.
    /// </summary>
    static bool _begun;
    /// <summary>
    /// Set from exit and crash paths on any thread and read by the heartbeat task; once it is true,
    /// the heartbeat stops writing Running over the final state.
    /// </summary>
    static volatile bool _ending;
    /// <summary>
    /// Written into every record, and compared by Write with the record on disk to detect a newer
    /// run.
    /// </summary>
    static DateTimeOffset _started;
    /// <summary>
    /// Filled only on Windows by LogStartContext, so records written before that, or on other
    /// platforms, carry an empty startedBy.
    /// </summary>
    static string _startedBy = string.Empty;

    /// <summary>
    /// The place of the record: lines of key and value.
    /// </summary>
    static string RecordPath => Utils.GetLogPath("run.txt");

    /// <summary>
    /// Opens the watch at the start: reads the previous record before it is overwritten with this run's own,
    /// writes the start record, and keeps the heartbeat.
    /// </summary>
    public static void Begin()
    {
        lock (Gate)
        {
            if (_begun)
            {
                return;
            }
            _begun = true;
            using var process = Process.GetCurrentProcess();
            // Takes the process start time from the OS rather than now, so a later launch's
            // StillRunning can match it within two seconds.
            _started = new DateTimeOffset(process.StartTime);
        }
        try
        {
            // The old record must be read before Write replaces the file with this run's own.
            var previous = Read();
            Write(RunState.Running);
            // Only a normal shutdown reaches this; a killed process leaves Running behind, which
            // the next launch reports as ended without closing.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => MarkClosed();
            _ = Task.Run(async () =>
            {
                try
                {
                    // LogStartContext fills _startedBy, so the Running record is written again to
                    // carry it, unless an exit already began and a final state must not be
                    // overwritten.
                    LogStartContext();
                    if (!_ending)
                    {
                        TryWrite(RunState.Running);
                    }
                    // A record that carries this process's own pid is not reported as a previous
                    // run.
                    if (previous is not null && previous.Pid != Environment.ProcessId)
                    {
                        ReportPrevious(previous);
                    }
                }
                catch (Exception ex)
                {
                    Logging.SaveLog(nameof(GardarexRunTrail), ex);
                }
                // Awaited outside the try, so a failure while reporting still leaves the heartbeat
                // running.
                await BeatLoop();
            });
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexRunTrail), ex);
        }
    }

    public static void MarkExiting()
    {
        // The flag is set before the write, so a heartbeat that ticks afterwards returns instead
        // of writing Running back.
        _ending = true;
        TryWrite(RunState.Exiting);
    }

    public static void MarkClosed()
    {
        _ending = true;
        TryWrite(RunState.Closed);
    }

    /// <summary>
    /// The error that ends a run: logs it, leaves the record with the name of the error and flushes the log before
    /// the process is gone. Nothing here may throw.
    /// </summary>
    public static void NoteCrash(string source, Exception ex)
    {
        try
        {
            Logging.SaveLog($"Gardarex: unhandled exception in {source}, the app is closing: {ex}");
            _ending = true;
            // The detail is the exception type and message; OneLine flattens any line breaks in
            // the message.
            TryWrite(RunState.Crashed, ex.GetType().Name + ": " + ex.Message);
            // The two-second limit bounds how long the failing process waits on the log.
            NLog.LogManager.Flush(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// What opened this process, and with which arguments.
    /// </summary>
    static void LogStartContext()
    {
        var lines = new List<string>();
        if (Utils.IsWindows())
        {
            // Stored so that every later record carries it and the next launch can repeat it.
            _startedBy = GardarexWindowsTrail.Lineage();
            lines.Add(_startedBy);
            lines.Add(Utils.IsAdministrator() ? "as administrator" : "not as administrator");
        }
        // Skip(1) drops the first element of GetCommandLineArgs, the program path.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        lines.Add(args.Count == 0 ? "no arguments" : "arguments: " + string.Join(' ', args));
        Logging.SaveLog("Gardarex: " + string.Join("; ", lines));
        if (Utils.IsWindows())
        {
            var warning = GardarexWindowsTrail.SharedJobWarning();
            if (warning is not null)
            {
                Logging.SaveLog(warning);
            }
        }
    }

    static void ReportPrevious(RunRecord previous)
    {
        var who = $"the previous run (pid {previous.Pid}, started {Time(previous.Started)})";
        switch (previous.State)
        {
            // A clean close needs no report.
            case RunState.Closed:
                return;
            case RunState.Crashed:
                Logging.SaveLog($"Gardarex: {who} stopped on an unhandled exception at {Time(previous.Alive)}: {previous.Detail}. The log of that day has the details.");
                return;
            // A Running record whose process is still alive belongs to another live instance, not
            // to a dead run.
            case RunState.Running when StillRunning(previous):
                return;
            default:
                // Reached by Exiting, and by Running when no matching process is left.
                Logging.SaveLog(previous.State == RunState.Exiting
                    ? $"Gardarex: {who} began closing at {Time(previous.Alive)} and did not finish."
                    : $"Gardarex: {who} ended without closing: no exit and no error reached the log. Its last sign of life was at {Time(previous.Alive)}.");
                if (Extension.IsNotEmpty(previous.StartedBy))
                {
                    Logging.SaveLog("Gardarex: that run was " + previous.StartedBy + ".");
                }
                if (Utils.IsWindows())
                {
                    // Boot time is now minus the milliseconds since system start: at 10:00 with a
                    // tick count of 30 minutes, boot is 09:30. A boot after the last heartbeat
                    // means the machine went down in between.
                    var boot = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
                    if (boot > previous.Alive)
                    {
                        Logging.SaveLog($"Gardarex: Windows started at {Time(boot)}, after that moment: the computer was restarted or shut down.");
                    }
                    else
                    {
                        // Otherwise the system events from two minutes before the last sign of
                        // life to five minutes after it are logged, with the end clamped to now.
                        var from = previous.Alive - TimeSpan.FromMinutes(2);
                        var to = previous.Alive + TimeSpan.FromMinutes(5);
                        if (to > DateTimeOffset.Now)
                        {
                            to = DateTimeOffset.Now;
                        }
                        _ = Task.Run(() =>
                        {
                            // OperatingSystem.IsWindows is the guard the platform compatibility
                            // analyzer recognises for the Windows-only call.
                            if (OperatingSystem.IsWindows())
                            {
                                GardarexWindowsTrail.LogEvents(from, to);
                            }
                        });
                    }
                }
                else if (Utils.IsMacOS())
                {
                    // Lists reports written from two minutes before the last heartbeat onward.
                    _ = Task.Run(() => LogMacCrashReports(previous.Alive - TimeSpan.FromMinutes(2)));
                }
                return;
        }
    }

    /// <summary>
    /// The pid alone is not enough, because it is handed back out: a process with the same name and the same start
    /// time as the record has to be there.
    /// </summary>
    static bool StillRunning(RunRecord previous)
    {
        try
        {
            // Throws when no process has that pid, which the catch turns into not running.
            using var process = Process.GetProcessById(previous.Pid);
            using var current = Process.GetCurrentProcess();
            if (process.ProcessName != current.ProcessName)
            {
                return false;
            }
            // Start times must agree within two seconds: a record of 12:00:00.4 and a process
            // start of 12:00:01.2 differ by 0.8 s and match, while a reused pid starts later.
            return Math.Abs((new DateTimeOffset(process.StartTime) - previous.Started).TotalSeconds) < 2;
        }
        catch
        {
            return false;
        }
    }

    static async Task BeatLoop()
    {
        // Ticks every minute and is disposed in finally on every way out of the loop.
        var timer = new PeriodicTimer(Beat);
        try
        {
            var lastBeat = DateTimeOffset.Now;
            // The first health line comes thirty minutes after the loop begins.
            var nextHealth = lastBeat + HealthEvery;
            while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
            {
                try
                {
                    var now = DateTimeOffset.Now;
                    // Sleep shows up as a long gap between ticks: last beat 10:00 and now 10:47
                    // gives 47 minutes, more than three, so the gap is logged as "47 min".
                    if (now - lastBeat > Beat * 3)
                    {
                        Logging.SaveLog($"Gardarex: {Span(now - lastBeat)} passed since the previous heartbeat; the computer was probably asleep.");
                    }
                    lastBeat = now;
                    // A fallback for when LogPhases was never called; after the first call it logs
                    // nothing, so calling it on every tick has no further effect.
                    if (now - _started > TimeSpan.FromMinutes(5))
                    {
                        LogPhases();
                    }
                    // Stops when the run is ending or when a newer run took the record over.
                    if (_ending || !Write(RunState.Running))
                    {
                        return;
                    }
                    if (now >= nextHealth)
                    {
                        // The next health time is counted from now, so after a long sleep the next
                        // line comes thirty minutes later rather than at once.
                        nextHealth = now + HealthEvery;
                        LogHealth(now);
                    }
                }
                catch (Exception ex)
                {
                    Logging.SaveLog(nameof(GardarexRunTrail), ex);
                }
            }
        }
        finally
        {
            timer.Dispose();
        }
    }

    static void LogHealth(DateTimeOffset now)
    {
        using var process = Process.GetCurrentProcess();
        // Working set, private bytes and managed heap, in whole megabytes via Mb, with handle and
        // thread counts.
        Logging.SaveLog($"Gardarex: running for {Span(now - _started)}; " +
            $"memory {Mb(process.WorkingSet64)} MB in use, {Mb(process.PrivateMemorySize64)} MB private, {Mb(GC.GetTotalMemory(false))} MB managed; " +
            $"{process.HandleCount} handles, {process.Threads.Count} threads");
    }

    /// <summary>
    /// macOS writes a crash report in ~/Library/Logs/DiagnosticReports for a process that is gone. Lists the reports
    /// of Gardarex and of the cores written since the given moment.
    /// </summary>
    static void LogMacCrashReports(DateTimeOffset since)
    {
        string[] names;
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DiagnosticReports");
            if (!Directory.Exists(folder))
            {
                return;
            }
            names = new[] { "Gardarex", "xray", "sing-box", "mihomo" };
            // A report counts when its name starts with one of the names, ignoring case, and it
            // was written at or after the since moment in local time.
            var found = new DirectoryInfo(folder).GetFiles()
                .Where(f => f.LastWriteTime >= since.LocalDateTime && names.Any(n => f.Name.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                .Select(f => f.FullName)
                .ToList();
            Logging.SaveLog(found.Count == 0
                ? "Gardarex: macOS wrote no crash report for Gardarex or its core at that time."
                : "Gardarex: macOS crash reports from that time: " + string.Join(", ", found));
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexRunTrail), ex);
        }
    }

    static RunRecord? Read()
    {
        try
        {
            var path = RecordPath;
            if (!File.Exists(path))
            {
                return null;
            }
            // Each line is split at its first '=' only, so a value may contain '='; lines without
            // '=' are dropped, and for a repeated key the last value wins.
            var fields = File.ReadAllLines(path)
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => pair[0])
                .ToDictionary(g => g.Key, g => g.Last()[1]);
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            // If pid, started, alive or state is missing or unreadable, the whole record is
            // treated like a missing file; startedBy and detail may be absent.
            if (!int.TryParse(fields.GetValueOrDefault("pid"), out var pid)
                || !DateTimeOffset.TryParse(fields.GetValueOrDefault("started"), invariant, System.Globalization.DateTimeStyles.RoundtripKind, out var started)
                || !DateTimeOffset.TryParse(fields.GetValueOrDefault("alive"), invariant, System.Globalization.DateTimeStyles.RoundtripKind, out var alive)
                || !Enum.TryParse<RunState>(fields.GetValueOrDefault("state"), out var state))
            {
                return null;
            }
            return new RunRecord(
                pid,
                started,
                alive,
                state,
                fields.GetValueOrDefault("startedBy") ?? string.Empty,
                fields.GetValueOrDefault("detail") ?? string.Empty);
        }
        catch
        {
            // An unreadable file is also treated as no record.
            return null;
        }
    }

    static bool Write(RunState state, string? detail = null)
    {
        lock (Gate)
        {
            // Once the run is ending, Running is not written over the final state.
            if (state == RunState.Running && _ending)
            {
                return false;
            }
            // A run that was taken over by a newer one does not write the record back.
            var previous = Read();
            // A record from another pid that started later than this run means a newer instance
            // owns the file. Returning false stops this run's heartbeat, while a record from an
            // older run is overwritten.
            if (previous is not null && previous.Pid != Environment.ProcessId && previous.Started > _started)
            {
                return false;
            }
            var path = RecordPath;
            // The "o" round-trip format matches the RoundtripKind parse in Read.
            var content = string.Join('\n', new[]
            {
                $"pid={Environment.ProcessId}",
                $"started={_started:o}",
                $"alive={DateTimeOffset.Now:o}",
                $"state={state}",
                "startedBy=" + OneLine(_startedBy),
                "detail=" + OneLine(detail),
            });
            // One writer for the run: the heartbeat, a state change and the final write all go through this lock.
            var tmp = path + ".tmp";
            // The record is written to a temporary file and then moved over the old one, not
            // written in place.
            File.WriteAllText(tmp, content);
            File.Move(tmp, path, true);
            File.SetCreationTime(path, DateTime.Now);
            return true;
        }
    }

    static void TryWrite(RunState state, string? detail = null)
    {
        // Before Begin, _started is still its default value, so nothing is written.
        if (!_begun)
        {
            return;
        }
        // Exceptions are swallowed because the callers are the exit and crash paths.
        try
        {
            Write(state, detail);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keys and values are lines of `key=value`: a detail with a line break in it would end the record early.
    /// Breaks are written as spaces.
    /// </summary>
    static string OneLine(string? text)
    {
        return (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>
    /// Running is also what a killed process leaves behind, since nothing wrote a final state.
    /// </summary>
    enum RunState
    {
        Running,
        Exiting,
        Closed,
        Crashed,
    }

    sealed record RunRecord(
        int Pid,
        DateTimeOffset Started,
        DateTimeOffset Alive,
        RunState State,
        string StartedBy,
        string Detail);

    // The phases of the start: each one is noted once, with the time since the process began, and the list is
    // written to the log once.
    static readonly object PhaseGate = new();
    /// <summary>
    /// Each phase is noted once, in the order it was reached, with the time since the process
    /// start.
    /// </summary>
    static readonly List<(string Name, TimeSpan Elapsed)> Phases = new();
    static DateTimeOffset? _processStart;
    static bool _phasesLogged;

    public static void Phase(string name)
    {
        try
        {
            lock (PhaseGate)
            {
                // Repeated names, and any phase noted after the list has been logged, are ignored.
                if (_phasesLogged || Phases.Any(p => p.Name == name))
                {
                    return;
                }
                // The start time is fetched on its own here, because Phase can run before Begin
                // has set _started.
                if (_processStart is null)
                {
                    using var process = Process.GetCurrentProcess();
                    _processStart = new DateTimeOffset(process.StartTime);
                }
                Phases.Add((name, DateTimeOffset.Now - _processStart.Value));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called once the start has finished: logs the phases the start went through.
    /// </summary>
    public static void LogPhases()
    {
        string line;
        lock (PhaseGate)
        {
            if (_phasesLogged || Phases.Count == 0)
            {
                return;
            }
            _phasesLogged = true;
            // The line is built under the lock but logged outside it.
            line = "Gardarex: the start, from the process beginning: " + FormatPhases(Phases, AfterWindowsStarted(_processStart));
        }
        Logging.SaveLog(line);
    }

    /// <summary>
    /// How long Windows had already been running when the process began. None on the other platforms.
    /// </summary>
    static TimeSpan? AfterWindowsStarted(DateTimeOffset? processStart)
    {
        if (!Utils.IsWindows() || processStart is null)
        {
            return null;
        }
        var boot = DateTimeOffset.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        var after = processStart.Value - boot;
        // A negative gap would mean the process started before boot, so it returns none.
        return after >= TimeSpan.Zero ? after : null;
    }

    /// <summary>
    /// One line: the phases in the order they ended.
    /// </summary>
    internal static string FormatPhases(IReadOnlyList<(string Name, TimeSpan Elapsed)> phases, TimeSpan? afterWindowsStarted)
    {
        var times = string.Join(", ", phases.Select(p => $"{p.Name} {p.Elapsed.TotalSeconds:0.0} s"));
        // Ten minutes or more after boot adds a note: 1234 s gives "(the process began 1234 s
        // after Windows did)".
        if (!afterWindowsStarted.HasValue || afterWindowsStarted.Value < TimeSpan.FromMinutes(10))
        {
            return times;
        }
        return $"{times} (the process began {afterWindowsStarted.Value.TotalSeconds:0} s after Windows did)";
    }

    static string Time(DateTimeOffset time) => time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Integer division truncates: 1,572,864 bytes, which is 1.5 MB, gives 1.
    /// </summary>
    static long Mb(long bytes) => bytes / 1024 / 1024;

    /// <summary>
    /// One day, 3 h 20 min gives "1 d 3 h"; 2 h 5 min gives "2 h 05 min"; 47 min gives "47 min".
    /// </summary>
    static string Span(TimeSpan span)
    {
        if (span.TotalDays >= 1)
        {
            return $"{(int)span.TotalDays} d {span.Hours} h";
        }
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min" : $"{(int)span.TotalMinutes} min";
    }
}
