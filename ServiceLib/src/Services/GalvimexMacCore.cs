/*
 * Runs the network core as root on macOS through one authorized supervisor shell loop, and talks
 * to it only through files in the temp folder. Pid files report the core and the supervisor; stop,
 * halt and reload marker files are requests the loop checks about once a second. StartAsync
 * hash-checks the core and builds the supervisor script. It then either reloads a matching live
 * supervisor or launches a new one behind the admin prompt, and waits for a fresh core pid.
 * StopAsync halts only the core, ShutdownAsync ends both, and one semaphore serializes all three.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Resx;
using IOFile = System.IO.File;

namespace ServiceLib.Services;

/// <summary>
/// Runs the core as root on macOS (the admin-privilege branch of PrepareProcess): one `osascript ... with
/// administrator privileges` shows the native macOS admin prompt and leaves a detached root supervisor. The core
/// stays root between reloads and is recreated only when its arguments change, so the admin prompt shows once per
/// TER session instead of once per node/TUN change. Apart from the running supervisor's signature, every decision
/// reads the pid files.
/// </summary>
public static class GalvimexMacCore
{
    private const string Tag = nameof(GalvimexMacCore);

    /// <summary>Serializes start/stop/shutdown across awaits and threads.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>Set when the last StartAsync was refused by the user's admin prompt; readable exactly once by the caller.</summary>
    private static volatile bool _cancelled;

    /// <summary>Returns whether the admin prompt was refused, then clears the flag.</summary>
    public static bool ConsumeCancelled()
    {
        var v = _cancelled;
        _cancelled = false;
        return v;
    }

    /// <summary>Record of what the running supervisor was started with; compared to decide relaunch vs reload.</summary>
    private static string? _supSignature;

    /// <summary>
    /// Binds the C kill call. SetLastError lets PidAlive read errno through
    /// Marshal.GetLastWin32Error after a failed call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int LibcKill(int pid, int sig);

    /// <summary>
    /// These marker paths are written into the supervisor script when it is built. Changing any of
    /// them changes the script, and therefore its signature, which forces a new admin prompt.
    /// </summary>
    public static string PidFile => Utils.GetTempPath("ter-core.pid");

    public static string SupFile => Utils.GetTempPath("ter-sup.pid");

    public static string StopFile => Utils.GetTempPath("ter-core.stop");

    public static string HaltFile => Utils.GetTempPath("ter-core.halt");

    public static string ReloadFile => Utils.GetTempPath("ter-core.reload");

    /// <summary>Per-process name so a still-running core from the previous TER instance can never be clobbered; stale ones are deleted on startup.</summary>
    public static string LogFile => Utils.GetLogPath($"ter-core-{Environment.ProcessId}.log");

    public static bool PidAlive(int pid)
    {
        // Pids 0, 1 and negatives are refused: kill with pid 0 signals the caller's own process
        // group, and pid 1 is launchd, so neither can be a core. On Windows there is no libc kill.
        if (pid <= 1 || !Utils.IsNonWindows())
        {
            return false;
        }

        try
        {
            // kill(pid, 0) delivers nothing, it only checks the process exists. 0 = alive; -1 with EPERM
            // (1) also means alive: the process exists but belongs to root.
            if (LibcKill(pid, 0) == 0)
            {
                return true;
            }

            // Any other errno, such as ESRCH for no such process, counts as dead.
            return Marshal.GetLastWin32Error() == 1;
        }
        catch
        {
            return false;
        }
    }

    public static int ReadPid()
    {
        try
        {
            // A missing, unreadable or non-numeric file gives -1, which every caller treats as no
            // process.
            return int.TryParse(IOFile.ReadAllText(PidFile).Trim(), out var pid) ? pid : -1;
        }
        catch
        {
            return -1;
        }
    }

    public static int ReadSupPid()
    {
        try
        {
            return int.TryParse(IOFile.ReadAllText(SupFile).Trim(), out var pid) ? pid : -1;
        }
        catch
        {
            return -1;
        }
    }

    public static bool SupervisorAlive()
    {
        var pid = ReadSupPid();
        return pid > 1 && PidAlive(pid);
    }

    public static bool CoreRunning()
    {
        var pid = ReadPid();
        return pid > 1 && PidAlive(pid);
    }

    /// <summary>Called once per TER session on startup: per-process logs only live as long as this session.</summary>
    public static void LogStaleOnStartup()
    {
        try
        {
            // Log files from other sessions are removed by name, whether or not their core is
            // still running; only this process's own log name is skipped.
            foreach (var f in Directory.GetFiles(Utils.GetLogPath(), "ter-core-*.log"))
            {
                if (f != LogFile)
                {
                    TryDelete(f);
                }
            }

            // A supervisor does not survive a reboot, so its pid file is residue.
            if (Utils.IsMacOS() && IOFile.Exists(SupFile) && !SupervisorAlive())
            {
                IOFile.Delete(SupFile);
            }

            if (Utils.IsMacOS() && IOFile.Exists(PidFile))
            {
                // Do not delete a live core's pid file: the new session would lose the handle to it,
                // and the next StartAsync would spawn a second core alongside it.
                var pid = ReadPid();
                var alive = pid > 1 && PidAlive(pid);
                Logging.SaveLog(alive
                    ? $"{Tag}: an earlier core (pid {pid}) is still running"
                    : $"{Tag}: stale pid file removed");
                if (!alive)
                {
                    IOFile.Delete(PidFile);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
    }

    /// <summary>
    /// Starts or reloads the core as root. A change to the supervisor process itself (different exe path,
    /// arguments or environment) kills and relaunches; otherwise the running core is restarted in place by
    /// the root supervisor, without an admin prompt. Returns the process handle.
    /// </summary>
    public static async Task<ProcessService> StartAsync(string coreExe, CoreInfo coreInfo,
        string configPath, Func<bool, string, Task> updateFunc)
    {
        // The gate is held for the whole start, including the admin prompt of up to three minutes
        // and the polls. A concurrent StopAsync or ShutdownAsync therefore waits until the start
        // settles.
        await Gate.WaitAsync();
        try
        {
            // The flag is cleared up front so that only this call's outcome can set it.
            _cancelled = false;
            // Last gate before the core can run as root: the code on disk must be the one TER shipped.
            var expected = GalvimexCoreHashes.ExpectedFor(coreExe);
            if (!GalvimexCoreHashes.Verify(coreExe, expected))
            {
                Logging.SaveLog($"{Tag}: the core on disk does not match the checksum built into TER; not starting it as administrator");
                throw new Exception(ResUI.FailedToRunCore);
            }

            var pid = Environment.ProcessId;
            // The script text embeds this process id, every path, the core arguments and the
            // environment, so it doubles as the signature ChooseStart compares. Any change in
            // these means a new supervisor and a new admin prompt.
            var supervisor = GalvimexMacShell.BuildSupervisor(pid,
                Utils.GetBinConfigPath(),
                coreExe,
                coreInfo.Arguments,
                Utils.GetBinConfigPath(configPath),
                coreInfo.Environment,
                LogFile,
                PidFile,
                SupFile,
                StopFile,
                HaltFile,
                ReloadFile,
                OtherCoreExes(),
                expected);
            var script = supervisor == null
                ? null
                : GalvimexMacShell.BuildAppleScript(supervisor, GalvimexLocale.Current.TunMacPrompt);
            // Null means a path, argument, environment name or value failed the quoting rules, or
            // the hash was malformed. Nothing is run in that case.
            if (supervisor == null || script == null)
            {
                Logging.SaveLog($"{Tag}: refused an unsafe path or argument");
                throw new Exception(ResUI.FailedToRunCore);
            }

            long logStart = 0;
            try
            {
                // This is the offset where this start's output begins in the existing log, so the
                // tail of a reused supervisor does not replay earlier lines. It is reset to 0 when
                // a new supervisor recreates the log.
                logStart = IOFile.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            }
            catch (Exception ex)
            {
                Logging.SaveLog(Tag, ex);
            }

            var supervisorAlive = SupervisorAlive();
            // Reuse needs a live supervisor and a remembered signature equal to the new script.
            // The signature is null until a supervisor has been authorized in this process, so the
            // first start of a session always prompts.
            var mode = GalvimexMacShell.ChooseStart(supervisorAlive, _supSignature, supervisor);

            if (mode == GalvimexMacShell.StartMode.Authorize)
            {
                if (supervisorAlive)
                {
                    // The running supervisor was started with a different script: replace it cleanly.
                    await ShutdownCoreAsync();
                }

                // A leftover stop file would end the new loop at its first check. The script
                // recreates the pid and log files itself, and removes stale halt and reload
                // markers too.
                _supSignature = null;
                TryDelete(StopFile);
                TryDelete(HaltFile);
                TryDelete(ReloadFile);
                TryDelete(PidFile);
                TryDelete(LogFile);
                logStart = 0;

                // osascript returns once the detached supervisor has been launched, not once the
                // core is up; hence the pid-file poll below.
                var r = await RunOsascriptAsync(script);
                if (r == GalvimexMacShell.AuthResult.Cancelled)
                {
                    // The user closed the admin dialog: not a TER error, and the next watchdog tick
                    // re-shows the dialog, so the refusal has to be visible to its caller.
                    _cancelled = true;
                    Logging.SaveLog($"{Tag}: the user closed the authorization dialog");
                    throw new OperationCanceledException(ResUI.FailedToRunCore);
                }

                if (r != GalvimexMacShell.AuthResult.Ok)
                {
                    throw new Exception(ResUI.FailedToRunCore);
                }

                _supSignature = supervisor;

                // Allows 15 s for the supervisor to do its work before the core pid file appears.
                // That work is two leftover sweeps a second apart, copying and hashing the core,
                // and validating the config.
                var until = DateTime.UtcNow.AddSeconds(15);
                while (DateTime.UtcNow < until && !CoreRunning())
                {
                    await Task.Delay(100);
                }

                if (!CoreRunning())
                {
                    // The admin prompt was accepted but nothing came back: surface it instead of
                    // returning a dead handle (the proxy would fail later, far from the cause).
                    Logging.SaveLog($"{Tag}: the core did not start (no pid file)");
                    throw new Exception(ResUI.FailedToRunCore);
                }
            }
            else
            {
                // The pre-reload pid lets NewCoreReady ignore the old pid file until the
                // supervisor replaces it.
                var oldPid = ReadPid();
                TryDelete(HaltFile); // a leftover halt from the previous session must not park the restart
                // The loop deletes this marker, then stops the core with sc and starts it again
                // with st. sc allows up to 3 s of SIGTERM before SIGKILL, so 12 s covers the stop,
                // one tick and the restart.
                IOFile.WriteAllText(ReloadFile, "reload");

                var until = DateTime.UtcNow.AddSeconds(12);
                while (DateTime.UtcNow < until && !GalvimexMacShell.NewCoreReady(oldPid, ReadPid(), CoreRunning()))
                {
                    await Task.Delay(100);
                }

                // After the deadline the NewCoreReady test is restated: a dead core or an
                // unchanged pid means the restart did not happen.
                if (!CoreRunning() || ReadPid() == oldPid)
                {
                    Logging.SaveLog($"{Tag}: the supervisor did not restart the core");
                    throw new Exception(ResUI.FailedToRunCore);
                }
            }

            // A short settle, so that a core which exits right after starting is reported here
            // instead of as a dead handle.
            await Task.Delay(300);
            if (!CoreRunning())
            {
                throw new Exception(ResUI.FailedToRunCore);
            }

            // The pid is read again, and this is the value the handle's HasExited checks against.
            return new GalvimexMacProcess(ReadPid(), logStart, updateFunc);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Runs osascript and awaits its exit, bounded to three minutes; on timeout osascript is killed and the
    /// start counts as failed.
    /// </summary>
    private static async Task<GalvimexMacShell.AuthResult> RunOsascriptAsync(string script)
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/bin/osascript")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            psi.ArgumentList.Add("-e");
            // The script is passed as one argument-list element, so it reaches osascript without
            // any further shell quoting.
            psi.ArgumentList.Add(script);

            using var p = Process.Start(psi);
            if (p == null)
            {
                return GalvimexMacShell.AuthResult.Failed;
            }

            using var bound = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // Stderr is read while waiting for exit, so the cancel or failure text is ready for
            // Classify. The same three-minute token bounds the read.
            var errTask = p.StandardError.ReadToEndAsync(bound.Token);
            try
            {
                await p.WaitForExitAsync(bound.Token);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    p.Kill();
                }
                catch
                {
                    // already gone
                }

                return GalvimexMacShell.AuthResult.Failed;
            }

            var stderr = await errTask;
            var r = GalvimexMacShell.Classify(p.ExitCode, stderr);
            // A cancellation is the user's choice, so only real failures log the exit code; stderr
            // itself is not logged.
            if (r is not GalvimexMacShell.AuthResult.Ok and not GalvimexMacShell.AuthResult.Cancelled)
            {
                Logging.SaveLog($"{Tag}: osascript exit {p.ExitCode}");
            }

            return r;
        }
        catch (Exception e)
        {
            Logging.SaveLog(Tag, e);
            return GalvimexMacShell.AuthResult.Failed;
        }
    }

    /// <summary>
    /// Paths of cores left running as root by an earlier TER session whose pid files are gone (an old
    /// instance, a crashed-build copy). The supervisor kills them at its start, before anything can
    /// write a new pid file, so the single-core invariant holds with no window.
    /// </summary>
    private static List<string> OtherCoreExes()
    {
        var list = new List<string>();
        try
        {
            // Both known core types are listed whatever the current one is, so a leftover of the
            // other type is swept too. Paths that do not exist are skipped, since the sweep
            // compares ps command names with exact paths.
            foreach (var t in new[] { ECoreType.sing_box, ECoreType.Xray })
            {
                var exec = CoreInfoManager.Instance.GetCoreExecFile(
                    CoreInfoManager.Instance.GetCoreInfo(t), out _);
                if (!exec.IsNullOrEmpty() && IOFile.Exists(exec))
                {
                    list.Add(exec);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }

        return list;
    }

    /// <summary>
    /// Stops the core but keeps the relaunch loop, for the "system proxy no longer needs the core" path.
    /// A proxy off-toggle storm (user clicking rapidly, a misbehaving hook) must never trigger a second
    /// admin prompt: the next StartAsync reuses the loop while its signature still matches. The
    /// supervisor only exits when the TER process itself does.
    /// </summary>
    public static async Task StopAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // With no live supervisor or no core pid file there is nothing to halt. The supervisor
            // keeps running after a halt, which is why a later StartAsync can reload without a
            // prompt.
            if (!SupervisorAlive() || !IOFile.Exists(PidFile))
            {
                return;
            }

            var pid = ReadPid();
            // On seeing this marker the loop runs sc: SIGTERM, up to three one-second waits, then
            // SIGKILL. It also deletes the core pid file, which the wait below watches.
            IOFile.WriteAllText(HaltFile, "halt");

            // The supervisor's loop ticks once a second while the core is down; 5 s covers one tick
            // with slack. Do not wait on the supervisor's own pid file: it removes that one when it
            // exits, which is at TER exit, not here.
            var until = DateTime.UtcNow.AddSeconds(5);
            while (DateTime.UtcNow < until && (IOFile.Exists(PidFile) || (pid > 1 && PidAlive(pid))))
            {
                await Task.Delay(100);
            }

            // A core that is still alive is only logged. The halt marker is still removed in
            // finally, so it cannot stop the next start's core.
            if (pid > 1 && PidAlive(pid))
            {
                Logging.SaveLog($"{Tag}: core (pid {pid}) still alive 5 s after the stop request");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
        finally
        {
            TryDelete(HaltFile);
            Gate.Release();
        }
    }

    /// <summary>Stops the core and its root supervisor (app exit).</summary>
    public static async Task ShutdownAsync()
    {
        await Gate.WaitAsync();
        try
        {
            await ShutdownCoreAsync();
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Stops the core and its root supervisor; the supervisor SIGTERMs the real core pid. Lock held by the caller.</summary>
    private static async Task ShutdownCoreAsync()
    {
        try
        {
            // If both are absent there is nothing to stop; if either is present, the stop request
            // is written.
            if (!SupervisorAlive() && !IOFile.Exists(PidFile))
            {
                return;
            }

            // The supervisor reads the request within a second; until then the core stays untouched
            // (never a direct SIGTERM: a reload is in flight then and the supervisor would relaunch).
            IOFile.WriteAllText(StopFile, "stop");

            // On the stop file the loop leaves its while, runs sc on the core and removes the
            // supervisor pid file. Seven seconds covers one tick plus sc's three seconds of grace
            // before SIGKILL.
            var pid = ReadPid();
            var sup = ReadSupPid();
            var until = DateTime.UtcNow.AddSeconds(7);
            while (DateTime.UtcNow < until
                   && ((sup > 1 && PidAlive(sup)) || IOFile.Exists(PidFile) || (pid > 1 && PidAlive(pid))))
            {
                await Task.Delay(100);
            }

            // Keep the pid files while anything is still alive: a fresh supervisor would otherwise see
            // an empty state, run the orphan sweep, and spawn a second core next to the lingering one.
            if ((pid > 1 && PidAlive(pid)) || (sup > 1 && PidAlive(sup)))
            {
                Logging.SaveLog($"{Tag}: core or supervisor still alive 7 s after the shutdown request");
            }
            else
            {
                TryDelete(PidFile);
                TryDelete(SupFile);
            }

            // Forgetting the signature makes the next StartAsync authorize a new supervisor
            // instead of reloading.
            _supSignature = null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(Tag, ex);
        }
        finally
        {
            // The stop marker is always removed; otherwise the next supervisor would leave its
            // loop at the first check.
            TryDelete(StopFile);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (IOFile.Exists(path))
            {
                IOFile.Delete(path);
            }
        }
        catch
        {
            // best effort: a stale stop/reload file is read once and deleted by the supervisor
        }
    }
}

/// <summary>
/// ProcessService over the root core: liveness and logs are read from the files, and the tail follows the
/// per-process log from the offset it was given.
/// </summary>
public sealed class GalvimexMacProcess : ProcessService
{
    private readonly int _pid;
    private readonly CancellationTokenSource _cts = new();

    public GalvimexMacProcess(int pid, long logOffset, Func<bool, string, Task>? updateFunc)
    {
        _pid = pid;
        // Tailing starts at construction, from the log offset StartAsync measured, and runs until
        // StopAsync or Dispose cancels the token.
        _ = Task.Run(() => TailAsync(logOffset, updateFunc, _cts.Token));
    }

    public override int Id => _pid;

    /// <summary>
    /// The core counts as exited when its pid file is gone or the pid is dead. The supervisor
    /// removes that file on halt, on stop and when the core exits by itself.
    /// </summary>
    public override bool HasExited => !IOFile.Exists(GalvimexMacCore.PidFile) || !GalvimexMacCore.PidAlive(_pid);

    public override async Task StopAsync()
    {
        // Only the core is halted; the supervisor and its authorization stay for the next start.
        await GalvimexMacCore.StopAsync();
        _cts.Cancel();
    }

    public override void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Follows the log file by byte offset until cancelled, in chunks of up to 64 KiB, polling twice a second
    /// while there is nothing new. An incomplete final line is carried over to the next read; the CR of a CRLF
    /// line ending is stripped; the file is opened with FileShare.ReadWrite because the core keeps writing to it.
    /// </summary>
    private async Task TailAsync(long offset, Func<bool, string, Task>? updateFunc, CancellationToken ct)
    {
        try
        {
            var carry = string.Empty;
            var decoder = Encoding.UTF8.GetDecoder();
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using var fs = new FileStream(GalvimexMacCore.LogFile,
                        FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // A file shorter than the saved offset means the log was recreated, as a new
                    // supervisor does, so reading restarts at 0.
                    if (fs.Length < offset)
                    {
                        offset = 0; // log truncated: start over
                        decoder.Reset();
                    }

                    if (fs.Length > offset)
                    {
                        fs.Seek(offset, SeekOrigin.Begin);
                        // At most 64 KiB is read per pass. While there is more to read, the loop
                        // continues at once without the 500 ms delay.
                        var buf = new byte[(int)Math.Min(fs.Length - offset, 64 * 1024)];
                        var n = await fs.ReadAsync(buf.AsMemory(), ct);
                        offset += n;
                        // Only complete lines are passed on: a chunk ending "abc\ndef" sends "abc"
                        // and keeps "def" for the next read.
                        var chars = new char[Encoding.UTF8.GetMaxCharCount(n)];
                        carry += new string(chars, 0, decoder.GetChars(buf, 0, n, chars, 0));

                        int nl;
                        while ((nl = carry.IndexOf('\n')) >= 0)
                        {
                            var line = carry[..nl].TrimEnd('\r');
                            carry = carry[(nl + 1)..];
                            // Empty lines are dropped. Each forwarded line gets the platform
                            // newline and is sent with false as the first updateFunc argument.
                            if (line.Length > 0 && updateFunc != null)
                            {
                                await updateFunc(false, line + Environment.NewLine);
                            }
                        }

                        continue;
                    }
                }
                catch (IOException)
                {
                    // the supervisor replaces the log on a restart; the next tick reopens it
                }

                // On cancellation this delay throws OperationCanceledException, which ends the
                // tail quietly.
                await Task.Delay(500, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            Logging.SaveLog(nameof(GalvimexMacProcess), e);
        }
    }
}
