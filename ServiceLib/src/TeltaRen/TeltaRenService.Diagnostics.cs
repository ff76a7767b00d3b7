/*
 * Both diagnostics build one TorlaVikDiagnosticResult by appending checks in a fixed order, then
 * ask TorlaVikDiagnosticAnalysis for a primary cause and pass the result to SaveAndReportAsync.
 * The connected check only observes. The pre-connection check sends each stage through a local Run
 * helper that records the check, turns a failure into evidence, and may repair and retest. Each
 * method owns a 90-second token that is handed to the probes. The probes' catch filters let
 * exceptions escape once that token is cancelled, instead of turning them into failed checks.
 */
using ServiceLib.TorlaVik;

namespace ServiceLib.TeltaRen;

/// <summary>
/// The two diagnostics the TorlaVik view model runs: a network check of the current connection and
/// a check-and-repair before connecting. Both keep a local report (JSON + text) and hand the
/// analysed events to the outbox, which sends them as behaviour events and keeps unsent ones for
/// the next run.
/// </summary>
public sealed partial class TeltaRenService
{
    /// <summary>
    /// The duration defaults to 0 for checks that are not timed.
    /// </summary>
    private static TorlaVikDiagnosticCheck Check(string check, string status, string code, string label, string message, long ms = 0)
        => new(check, status, code, label, message, ms);

    public async Task<TorlaVikNetworkDiagnosticResult> DiagnoseCurrentConnectionAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var token = cts.Token;
        var result = new TorlaVikDiagnosticResult { Summary = "当前连接网络自检：检查接口、核心、本地代理、节点出站与系统代理。" };
        // The socks port is read once and used for both the listening test and the system proxy
        // comparison.
        var port = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        result.Checks.Add(await CheckApiAsync("api"));
        var running = CoreManager.Instance.IsCoreRunning;
        result.Checks.Add(running
            ? Check("startup", "pass", "CORE_RUNNING", "核心进程", "核心正在运行")
            : Check("startup", "fail", "CORE_NOT_RUNNING", "核心进程", "核心未运行，请重新点击“一键连接”"));
        // With expectListening true, this is a real TCP connect to the loopback port, which fails
        // after 2 s.
        result.Checks.Add(await CheckLocalPortAsync(port, expectListening: true, token));
        result.Checks.Add(await TeltaRenWindowsSystemDiagnostics.LoopbackAsync(false, token));
        // Node probes and the system proxy check run only while the core is up; otherwise
        // InternetVerified is not set here.
        if (running)
        {
            result.Checks.Add(Check("forced_outbound_run", "info", "FORCED_OUTBOUND_RUN", "节点出站复测", "经本地代理复测节点"));
            // Checks reported through the callback are added under a lock on the list, which
            // serialises them with each other.
            var probe = await TorlaVikConnectionChecks.RunAsync(_ => TestCurrentNodeTcpAsync(), _ => TestCurrentNodeRealPingAsync(),
                check => { lock (result.Checks) result.Checks.Add(check); return Task.CompletedTask; }, token);
            // A null TcpDelay means the TCP probe produced no figure, so the check is skipped
            // rather than failed.
            result.Checks.Add(probe.TcpDelay is null
                ? Check("node_tcp", "skipped", "NODE_DATA_INCOMPLETE", "节点 TCP", "节点信息不完整")
                : Check("node_tcp", probe.TcpPassed ? "pass" : "fail", probe.TcpPassed ? "NODE_TCP_OK" : "NODE_TCP_FAILED", "节点 TCP", probe.TcpText));
            result.Checks.Add(Check("forced_outbound_result", probe.RealPassed ? "pass" : "fail", probe.RealPassed ? "FORCED_OUTBOUND_OK" : "FORCED_OUTBOUND_FAILED", "节点出站", probe.RealText));
            result.Checks.Add(CheckSystemProxy(port, own: true));
            // The pattern binds tighter than &&, so this reads RealPassed && (status is "pass" or
            // "skipped"), where Last() is the system proxy check added just above. Example:
            // outbound passes and the platform is not Windows, giving "skipped", so verified is
            // true.
            result.InternetVerified = probe.RealPassed && result.Checks.Last().Status is "pass" or "skipped";
        }
        // The system inspection is appended whether or not the core runs, so Analyze always sees
        // it.
        result.Checks.AddRange(await TeltaRenWindowsSystemDiagnostics.InspectAsync(CoreExecutable(), token));
        var cause = TorlaVikDiagnosticAnalysis.Analyze(result);
        await SaveAndReportAsync(result);
        return new TorlaVikNetworkDiagnosticResult
        {
            PrimaryCode = result.InternetVerified ? string.Empty : cause.Code,
            PrimaryMessage = result.InternetVerified ? string.Empty : cause.Message,
            ReportSucceeded = result.ReportSucceeded,
            Evidence = result.Checks.Where(x => x.Status is "fail" or "warning")
                .Select(x => new TorlaVikNetworkDiagnosticEvidence { Check = x.Check, Code = x.Code, Message = TorlaVikDiagnosticAnalysis.SafeMessage(x) }).ToList()
        };
    }

    public async Task<TorlaVikPreConnectionDiagnosticResult> DiagnoseAndRepairPreConnectionAsync(Func<string, Task> progress)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        var token = cts.Token;
        var result = new TorlaVikDiagnosticResult { Summary = "连接前检测：检查账号、运行目录、核心文件、本地端口、系统代理与本机网络，并尝试自动修复。" };
        var initialPort = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
        // FinalLocalPort changes only if the port repair below runs.
        var output = new TorlaVikPreConnectionDiagnosticResult { InitialLocalPort = initialPort, FinalLocalPort = initialPort };

        // Run reports the stage, then records the first check. Only a "fail" status goes on to
        // evidence and repair. An empty repair action means the repair does not apply: the
        // evidence stays unattempted and no Repairs entry is written.
        async Task Run(string stage, Func<Task<TorlaVikDiagnosticCheck>> check, Func<TorlaVikDiagnosticCheck, Task<(string Action, TorlaVikDiagnosticCheck? Retest)>>? repair = null)
        {
            await progress(stage);
            var first = await check();
            result.Checks.Add(first);
            if (first.Status != "fail")
            {
                return;
            }
            // The evidence keeps the sanitised message for display and the raw message as
            // LogExcerpt.
            var evidence = new TorlaVikPreConnectionDiagnosticEvidence { Check = first.Check, Code = first.Code, Message = TorlaVikDiagnosticAnalysis.SafeMessage(first), LogExcerpt = first.Message };
            output.Evidence.Add(evidence);
            if (repair == null)
            {
                return;
            }
            try
            {
                var (action, retest) = await repair(first);
                if (action.Length == 0)
                {
                    return;
                }
                evidence.RepairAttempted = true;
                evidence.RepairAction = action;
                if (retest != null)
                {
                    result.Checks.Add(retest);
                }
                // Resolved needs a retest with status "pass". A null retest leaves it false, and
                // the result text then falls back to the first check's message.
                evidence.Resolved = retest?.Status is "pass";
                evidence.RepairResult = evidence.Resolved ? action + "，复测通过" : action + "，复测仍未通过：" + TorlaVikDiagnosticAnalysis.SafeMessage(retest ?? first);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // A cancelled token is excluded by the filter above, so cancellation escapes Run
                // instead of being recorded here.
                evidence.RepairAttempted = true;
                evidence.RepairResult = "自动修复失败：" + TorlaVikDiagnosticProbes.ErrorCode(ex);
            }
            // Entries are added for attempted repairs and for repairs that threw.
            result.Repairs.Add(evidence.Check + "：" + evidence.RepairResult);
        }

        await Run("检测账号状态", CheckAccountAsync, async _ =>
        {
            // A rejected login is handled as the app does after a 401: drop the token and sign in
            // as a guest again.
            await TeltaRenStorage.ClearAuthAsync();
            await InitializeAccountAsync(false);
            // The retest runs the same check, so an API outage during it comes back as a failed
            // "api" check rather than an exception.
            return ("已重新登录游客账号", await CheckAccountAsync());
        });
        // The directory and core checks have no repair; their failures only add evidence.
        await Run("检测运行目录", () => Task.FromResult(CheckDirectory()));
        await Run("检测核心文件", () => CheckCoreExecutableAsync(token));
        // With expectListening false, the check passes outright while the core runs, because the
        // port then belongs to this client.
        await Run("检测本地端口", () => CheckLocalPortAsync(initialPort, expectListening: false, token), async _ =>
        {
            // First throws when no socks inbound exists, and Run records that as a failed repair.
            var inbound = _config.Inbound.First(x => x.Protocol == nameof(EInboundProtocol.socks));
            // Each protocol listens at the base port plus its enum value. A candidate base is
            // accepted only when every one of those derived ports is free, and the search starts
            // just above the current port.
            var offset = Enum.GetValues<EInboundProtocol>().Max(x => (int)x);
            var basePort = TorlaVikPortAllocator.FindAvailable(inbound.LocalPort + 1, offset,
                candidate => Enum.GetValues<EInboundProtocol>().All(p => IsPortFree(candidate + (int)p)));
            inbound.LocalPort = basePort;
            await ConfigHandler.SaveConfig(_config);
            // The final port is read back through AppManager after saving, not taken from
            // basePort. The retest is renamed so the report keeps both results.
            output.FinalLocalPort = AppManager.Instance.GetLocalPort(EInboundProtocol.socks);
            return ($"本地端口已改为 {output.FinalLocalPort}", (await CheckLocalPortAsync(output.FinalLocalPort, false, token)) with { Check = "local_port_retest" });
        });
        await Run("检测系统代理", () => Task.FromResult(CheckSystemProxy(initialPort, own: false)), async first =>
        {
            // Only a leftover setting that points at this client's own ports is cleared; another
            // program's proxy is left for the user.
            if (first.Code != "STALE_OWN_PROXY")
            {
                // The empty action tells Run that no repair was attempted.
                return (string.Empty, null);
            }
            await SysProxyHandler.UpdateSysProxy(_config, true);
            // The retest uses the same arguments as the first check, so a cleared proxy now yields
            // SYSTEM_PROXY_CLEAR.
            return ("已清除本程序残留的系统代理", CheckSystemProxy(initialPort, own: false));
        });
        await Run("检测本机网络", () => TeltaRenWindowsSystemDiagnostics.LoopbackAsync(false, token));
        // The host comes from the stored base URL, or localhost when none is stored. This line
        // runs outside Run, so a Uri constructor exception here is not caught by it.
        var host = new Uri(TeltaRenStorage.State.BaseUrl ?? "http://localhost").Host;
        await Run("检测域名解析", () => TeltaRenWindowsSystemDiagnostics.ResolveAsync(host, token), async _ =>
        {
            var flush = await TeltaRenWindowsSystemDiagnostics.FlushDnsCacheAsync(token);
            // The flush check goes straight into the list, between the failed resolve and its
            // renamed retest.
            result.Checks.Add(flush);
            return ("已刷新 DNS 缓存", (await TeltaRenWindowsSystemDiagnostics.ResolveAsync(host, token)) with { Check = "system_dns_retest" });
        });
        // These inspection checks bypass Run, so their failures feed Analyze but never add
        // evidence.
        result.Checks.AddRange(await TeltaRenWindowsSystemDiagnostics.InspectAsync(CoreExecutable(), token));
        await progress("正在保存并上报检测结果");
        var cause = TorlaVikDiagnosticAnalysis.Analyze(result);
        // A primary cause is reported whenever any staged check failed, even if every repair then
        // resolved it.
        output.PrimaryCode = output.Evidence.Count == 0 ? string.Empty : cause.Code;
        output.PrimaryMessage = output.Evidence.Count == 0 ? string.Empty : cause.Message;
        await SaveAndReportAsync(result);
        output.ReportSucceeded = result.ReportSucceeded;
        return output;
    }

    private async Task<TorlaVikDiagnosticCheck> CheckApiAsync(string name)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            // On success, only a fingerprint of the base URL goes into the message, never the URL
            // itself.
            var baseUrl = await _api.InitBaseUrlAsync(false);
            return Check(name, "pass", "API_OK", "接口连通", "接口 " + TorlaVikDiagnosticProbes.Fingerprint(baseUrl) + " 可达", timer.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            var failure = TorlaVikApiFailure.Classify(ex);
            return Check(name, "fail", failure.Code, "接口连通", failure.Message, timer.ElapsedMilliseconds);
        }
    }

    /// <summary>The account's login is checked without the app-wide 401 handling, so a rejection is only reported.</summary>
    private static async Task<TorlaVikDiagnosticCheck> CheckAccountAsync()
    {
        // With no token, no request is made.
        if (TeltaRenStorage.State.Token.IsNullOrEmpty())
        {
            return Check("account", "fail", "ACCOUNT_NO_TOKEN", "账号状态", "尚未登录账号");
        }
        var res = await new TorlaVikApiClient().RequestAsync("/api/v1/user/user_info", "GET", null, false);
        if (res.IsSuccess)
        {
            return Check("account", "pass", "ACCOUNT_OK", "账号状态", "账号登录有效");
        }
        // Codes -1 and -2 are reported under the "api" check, as unreachable and timeout. Any
        // other code becomes an account rejection, e.g. a code of 401 gives ACCOUNT_REJECTED_401.
        return res.Code is -1 or -2
            ? Check("api", "fail", res.Code == -2 ? "API_TIMEOUT" : "API_UNREACHABLE", "接口连通", res.Msg ?? string.Empty)
            : Check("account", "fail", "ACCOUNT_REJECTED_" + res.Code, "账号状态", res.Msg.IsNotEmpty() ? res.Msg! : "账号登录已失效");
    }

    private static TorlaVikDiagnosticCheck CheckDirectory()
    {
        try
        {
            // The random name avoids clashing with an existing file. A failure at create, write or
            // delete fails the check, and a failed delete leaves the file behind.
            var probe = Utils.GetConfigPath($"torlavik-write-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return Check("directory", "pass", "DIRECTORY_WRITABLE", "运行目录", "配置目录可写");
        }
        catch (Exception ex)
        {
            return Check("directory", "fail", "DIRECTORY_NOT_WRITABLE", "运行目录", TorlaVikDiagnosticProbes.ErrorCode(ex));
        }
    }

    private static string CoreExecutable()
        => CoreInfoManager.Instance.GetCoreExecFile(CoreInfoManager.Instance.GetCoreInfo(ECoreType.Xray), out _);

    /// <summary>Runs the core's version command (6 s at most); the check passes when it prints a version.</summary>
    private static async Task<TorlaVikDiagnosticCheck> CheckCoreExecutableAsync(CancellationToken token)
    {
        var exe = CoreExecutable();
        // A missing file fails without starting any process.
        if (exe.IsNullOrEmpty() || !File.Exists(exe))
        {
            return Check("core_executable", "fail", "CORE_FILE_MISSING", "核心文件", "未找到核心文件；再次连接时会自动下载核心");
        }
        var timer = Stopwatch.StartNew();
        using var process = new Process { StartInfo = new ProcessStartInfo(exe, "version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        try
        {
            process.Start();
            // Closing stdin at once gives the core end-of-input if it reads from it.
            process.StandardInput.Close();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source cancels on either the 6-s timer or the outer 90-s token.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            var text = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            // Only the first line counts, and it must contain three dot-separated numbers such as
            // 1.2.3 to pass.
            var firstLine = text.Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;
            return Regex.IsMatch(firstLine, @"\d+\.\d+\.\d+")
                ? Check("core_executable", "pass", "CORE_EXECUTABLE_OK", "核心文件", firstLine, timer.ElapsedMilliseconds)
                : Check("core_executable", "fail", "CORE_VERSION_UNREADABLE", "核心文件", "核心没有输出版本信息", timer.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Cancellation while the outer token is still live can only come from the 6-s timer.
            return Check("core_executable", "fail", "CORE_PROCESS_TIMEOUT", "核心文件", "核心版本检查超时", timer.ElapsedMilliseconds);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            return Check("core_executable", "fail", TorlaVikDiagnosticProbes.ErrorCode(ex), "核心文件", "核心无法运行", timer.ElapsedMilliseconds);
        }
        finally
        {
            // Kill(true) ends the whole process tree. Its errors, or a HasExited call on a process
            // that never started, are swallowed here.
            try { if (!process.HasExited) process.Kill(true); } catch { }
        }
    }

    private static bool IsPortFree(int port)
    {
        try
        {
            // Only the loopback address is bound. A SocketException counts as "in use"; any other
            // exception escapes.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Connected, the local proxy must be listening; before connecting, its port must be free.</summary>
    private static async Task<TorlaVikDiagnosticCheck> CheckLocalPortAsync(int port, bool expectListening, CancellationToken token)
    {
        if (!expectListening)
        {
            return CoreManager.Instance.IsCoreRunning || IsPortFree(port)
                ? Check("local_port", "pass", "LOCAL_PORT_FREE", "本地端口", $"端口 {port} 可用")
                : Check("local_port", "fail", "LOCAL_PORT_IN_USE", "本地端口", $"端口 {port} 已被其他程序占用");
        }
        var timer = Stopwatch.StartNew();
        try
        {
            // Any connect error, including the 2-s timeout, becomes a failed "socks" check
            // carrying the ErrorCode.
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            await client.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            return Check("socks", "pass", "LOCAL_PROXY_LISTENING", "本地代理", $"端口 {port} 正在监听", timer.ElapsedMilliseconds);
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            return Check("socks", "fail", "LOCAL_PROXY_NOT_LISTENING", "本地代理", $"端口 {port} 未监听（{TorlaVikDiagnosticProbes.ErrorCode(ex)}）", timer.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// own: the Windows proxy must point at this client's ports. Otherwise (before connecting) an
    /// enabled proxy on another program's port is OTHER_PROXY_ACTIVE, and one left on ours is a
    /// leftover to clear.
    /// </summary>
    private static TorlaVikDiagnosticCheck CheckSystemProxy(int port, bool own)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Check("system_proxy", "skipped", "NOT_WINDOWS", "系统代理", "当前不是 Windows，未检查系统代理");
        }
        var (enabled, server, _, pac) = SysProxyHandler.GetWindowsProxyState();
        // "Ours" needs three things: the proxy is enabled (1), no PAC script is set, and the
        // server matches port or port+1. Example: port 10808 accepts a server on 10808 or 10809.
        var ours = TorlaVikProxyOwnership.MatchesPorts(server, [port, port + 1]) && enabled == 1 && pac.IsNullOrEmpty();
        if (own)
        {
            return ours
                ? Check("system_proxy", "pass", "SYSTEM_PROXY_OK", "系统代理", "系统代理指向本地端口")
                : Check("system_proxy", "fail", "SYSTEM_PROXY_LOST", "系统代理", "系统代理未指向本地端口 " + port);
        }
        // Both disabled and without PAC counts as clear. A PAC script with the proxy disabled
        // falls through to OTHER_PROXY_ACTIVE, since it can never count as ours.
        if (enabled != 1 && pac.IsNullOrEmpty())
        {
            return Check("system_proxy", "pass", "SYSTEM_PROXY_CLEAR", "系统代理", "未设置其他系统代理");
        }
        return ours
            ? Check("system_proxy", "fail", "STALE_OWN_PROXY", "系统代理", "系统代理仍指向本程序未运行的端口")
            : Check("other_proxy", "fail", "OTHER_PROXY_ACTIVE", "系统代理", "其他程序设置了系统代理或自动配置脚本，请先关闭后再连接");
    }

    /// <summary>Writes the local report, queues the events and sends them; unsent events stay queued for the next run.</summary>
    private async Task SaveAndReportAsync(TorlaVikDiagnosticResult result)
    {
        var primary = Utils.GetLogPath("diagnostics");
        var fallback = Path.Combine(Path.GetTempPath(), "torlavik-diagnostics");
        // The report is saved before any upload, so it survives an upload that throws. It is saved
        // again below with the upload status.
        await TorlaVikDiagnosticReportStore.SaveAsync(result, primary, fallback);
        try
        {
            // The machine id is fingerprinted, so the owner tag is stable per device without
            // exposing the id.
            var owner = "device-" + TorlaVikDiagnosticProbes.Fingerprint(await BuildMachineIdAsync());
            var outbox = new TorlaVikDiagnosticOutbox(Utils.GetConfigPath("diagnostic-outbox"));
            // Events are queued before sending, so a failed send leaves them in the outbox.
            await outbox.EnqueueAsync(owner, result.Id, TorlaVikDiagnosticAnalysis.CreateEvents(result));
            // One 30-s timeout covers both flushes.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            Func<string, CancellationToken, Task<bool>> send = async (evt, _) =>
                (await _api.BehaviorEventAsync(new Dictionary<string, object> { ["event_name"] = "windows_diagnostic", ["event_content"] = evt })).IsSuccess;
            // Batches left from earlier runs go out together with this one.
            await outbox.FlushAsync(owner, null, send, timeout.Token);
            // ReportSucceeded reflects only this run's batch. If anything above throws, it is not
            // set here.
            result.ReportSucceeded = await outbox.FlushAsync(owner, result.Id, send, timeout.Token);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TeltaRenService.DiagnosticReport", ex);
        }
        result.UploadStatus = result.ReportSucceeded ? "已自动上报。" : "上报失败，已保存，网络恢复后自动补报。";
        await TorlaVikDiagnosticReportStore.SaveAsync(result, primary, fallback);
    }
}
