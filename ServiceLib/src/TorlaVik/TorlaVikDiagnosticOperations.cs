/*
 * Holds the diagnostic tooling for support: a result object with checks, repairs and report paths,
 * a store that writes it as a JSON report and a text report, and small helpers for detecting
 * network changes, choosing a local port, tracking proxy ownership, debouncing health warnings and
 * running shutdown steps. SaveAsync runs saves of the same result one at a time through a
 * semaphore tied weakly to that result. SaveCoreAsync then tries the primary directory and, if
 * that fails before the JSON is in place, the fallback directory. The text report comes from
 * ToDisplayText, so both reports take their cause from TorlaVikDiagnosticAnalysis.Analyze. The
 * helper classes keep their own state and never touch the result.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using ServiceLib.Common;
using ServiceLib.Models;


namespace ServiceLib.TorlaVik;

public static class TorlaVikDiagnosticReportStore
{
    /// <summary>
    /// One semaphore per result object; the weak table lets a semaphore be collected together with
    /// its result, so saving many results does not build up locks.
    /// </summary>
    private static readonly ConditionalWeakTable<TorlaVikDiagnosticResult, SemaphoreSlim> SaveLocks = new();

    public static async Task SaveAsync(TorlaVikDiagnosticResult result, string primaryDirectory, string fallbackDirectory)
    {
        // GetValue creates the semaphore at most once per result, so two concurrent saves of the
        // same result run one after the other instead of racing on its path fields.
        var gate = SaveLocks.GetValue(result, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            await SaveCoreAsync(result, primaryDirectory, fallbackDirectory);
        }
        finally
        {
            gate.Release();
        }
    }

    private static async Task SaveCoreAsync(TorlaVikDiagnosticResult result, string primaryDirectory, string fallbackDirectory)
    {
        // Paths and error are reset first, so a failing save cannot leave paths from an earlier
        // save on the result.
        result.ReportPath = string.Empty;
        result.TextReportPath = string.Empty;
        result.ReportSaveError = string.Empty;
        var failures = new List<string>();
        // Comparing without case means equal primary and fallback directories are tried once, so a
        // single failure is reported instead of two.
        foreach (var directory in new[] { primaryDirectory, fallbackDirectory }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var temporary = new List<string>();
            try
            {
                Directory.CreateDirectory(directory);
                // The name joins the start time and Id (yyyyMMdd-HHmmss plus 32 hex chars), so the
                // JSON and text files of one run share a base name and pair up.
                var baseName = $"torlavik-diagnostic-{result.StartedAt:yyyyMMdd-HHmmss}-{result.Id}";
                var jsonPath = Path.Combine(directory, baseName + ".json");
                var textPath = Path.Combine(directory, baseName + ".txt");
                var report = new
                {
                    schema_version = 4,
                    client_version = "4.3.0-20261022",
                    id = result.Id,
                    started_at_utc = result.StartedAt.ToUnixTimeSeconds(),
                    summary = result.Summary,
                    internet_verified = result.InternetVerified,
                    upload_status = result.UploadStatus,
                    report_succeeded = result.ReportSucceeded,
                    cause = TorlaVikDiagnosticAnalysis.Analyze(result),
                    metadata = new
                    {
                        os = "windows",
                        @base = TorlaVikVersion.ApiVersion,
                        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        system_version = Environment.OSVersion.Version.ToString()
                    },
                    checks = result.Checks,
                    repairs = result.Repairs,
                    boundary = "仅覆盖本次已完成检查；第三方过滤、企业策略、应用独立代理及远端故障可能需要人工处理。"
                };
                // Writing to a uniquely named temp file and then moving it over the target keeps a
                // half-written report from appearing under the final name.
                var jsonTemp = jsonPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                temporary.Add(jsonTemp);
                await File.WriteAllTextAsync(jsonTemp, JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                }));
                File.Move(jsonTemp, jsonPath, true);
                // Paths are set right after the JSON move, so the catch below can tell that the
                // JSON exists even if the text step throws.
                result.ReportPath = jsonPath;
                result.TextReportPath = textPath;

                var textTemp = textPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                temporary.Add(textTemp);
                // Both paths are already set at this point, so the saved text report names the
                // JSON file and itself.
                await File.WriteAllTextAsync(textTemp, result.ToDisplayText(), new UTF8Encoding(false));
                File.Move(textTemp, textPath, true);
                // An earlier failure means this is the fallback directory, so a note records the
                // relocation.
                if (failures.Count > 0)
                    result.ReportSaveError = "原报告目录不可写，已改存到当前用户本地目录。";
                return;
            }
            catch (Exception ex)
            {
                // One error code per failed directory; they are joined into the final message only
                // if every directory fails.
                failures.Add(TorlaVikDiagnosticProbes.ErrorCode(ex));
                // If the JSON is already in place, only the text step failed: the save stops here,
                // keeps the JSON path and does not retry in the fallback directory.
                if (result.ReportPath.IsNotEmpty() && File.Exists(result.ReportPath))
                {
                    result.TextReportPath = string.Empty;
                    result.ReportSaveError = "JSON 已保存，文字报告生成失败：" + TorlaVikDiagnosticProbes.ErrorCode(ex);
                    return;
                }
                // The JSON never landed, so the paths are cleared before the next directory is
                // tried.
                result.ReportPath = string.Empty;
                result.TextReportPath = string.Empty;
            }
            finally
            {
                // Removes temp files left by a failed write; after a successful move the temp name
                // no longer exists, so nothing is deleted. Delete errors are swallowed so cleanup
                // cannot hide the save outcome.
                foreach (var path in temporary)
                {
                    try
                    {
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch
                    {
                    }
                }
            }
        }
        // Reached only when every directory threw before its JSON was moved into place.
        result.ReportSaveError = "报告保存失败：" + string.Join("；", failures) + "。请截图当前结果发送给客服。";
    }
}

/// <summary>
/// Mutable record of one diagnostic run; Id and StartedAt are fixed at construction and feed the
/// report file names.
/// </summary>
public sealed class TorlaVikDiagnosticResult
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public bool InternetVerified { get; set; }
    public bool ReportSucceeded { get; set; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public List<TorlaVikDiagnosticCheck> Checks { get; } = new();
    public List<string> Repairs { get; } = new();
    public string Summary { get; set; } = string.Empty;
    public string ReportPath { get; set; } = string.Empty;
    public string TextReportPath { get; set; } = string.Empty;
    public string ReportSaveError { get; set; } = string.Empty;
    public string UploadStatus { get; set; } = "等待自动上报；本地报告可发送给客服。";

    public string ToDisplayText()
    {
        // 只保留对客服有价值的异常及修复后的不通过项；通过项仍在结构化报告中保留。
        var importantChecks = Checks.Where(x => x.Status is "fail" or "warning" or "unknown" or "skipped").ToArray();
        // The same analysis is used for the JSON cause field, so both reports state the same
        // conclusion.
        var cause = TorlaVikDiagnosticAnalysis.Analyze(this);
        List<string> lines = new(){
            Summary,
            $"主要结论：{cause.Message}（{cause.Code}）\n判定边界：{cause.Boundary}",
            "发现的问题（含修复前的记录）"
        };
        // An empty problem list prints a note instead of nothing, so unchecked areas are not read
        // as passes.
        lines.AddRange(importantChecks.Length == 0
            ? ["已完成检查中没有记录到异常；未检查的范围不视为通过。"]
            : importantChecks.Select(FormatCheck));
        lines.Add("执行的修复与处理结果");
        lines.AddRange(Repairs.Count == 0 ? ["本次未执行修复动作；检查通过不等于执行过修复。"] : Repairs);
        lines.Add("检查及复测明细");
        // The detail section lists every check, including pass and info, while the section above
        // lists only problem statuses.
        lines.AddRange(Checks.Select(FormatCheck));
        lines.Add("检测范围：当前代理请求通过不代表所有应用都可联网。WPAD 自动代理发现、拨号/VPN 独立代理设置、第三方过滤、节点 UDP 和大数据包传输未完整验证；未自动修复的项目需要结合报告由客服处理。");
        lines.Add("上报状态：" + UploadStatus);
        if (ReportSaveError.IsNotEmpty()) lines.Add(ReportSaveError);
        if (ReportPath.IsNotEmpty())
        {
            lines.Add($"诊断编号：{Id}\n报告文件：{ReportPath}\n请将本次诊断报告发给客服，不需要发送整个程序目录。");
        }
        if (TextReportPath.IsNotEmpty())
            lines.Add("文字报告：" + TextReportPath);
        // A blank line separates each section.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    private static string FormatCheck(TorlaVikDiagnosticCheck x) =>
        $"[{StatusText(x.Status)}] {x.Label}：{x.Message}（{x.Code}，{x.ElapsedMs}ms）";

    /// <summary>
    /// An unrecognised status is printed as it stands instead of throwing.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "pass" => "通过",
        "fail" => "失败",
        "warning" => "待核对",
        "skipped" => "未验证",
        "unknown" => "无法确认",
        "info" => "信息",
        _ => status
    };
}

/// <summary>
/// One check outcome; ElapsedMs stays 0 when a check is not timed.
/// </summary>
public sealed record TorlaVikDiagnosticCheck(
    string Check,
    string Status,
    string Code,
    string Label,
    string Message,
    long ElapsedMs = 0);

/// <summary>网络可用性与接口快照状态机；可见性查询本身不属于网络恢复。</summary>
public sealed class TorlaVikNetworkRecoveryState
{
    /// <summary>
    /// Stays null until the first observation, which therefore only records a baseline and returns
    /// null.
    /// </summary>
    private bool? _available;
    private string _network;
    private long? _lastTick;

    /// <summary>
    /// Both readers run inside the try, so if one throws, the state is left untouched and the
    /// method returns null with an error code instead of an event.
    /// </summary>
    public string TryObserve(Func<bool> readAvailability, Func<string> readSnapshot, long tick, out string error)
    {
        try
        {
            var available = readAvailability();
            // A snapshot is essential to separate NETWORK_CHANGED from restore.
            var network = readSnapshot();
            error = null;
            return Observe(available, network, tick);
        }
        catch (Exception e)
        {
            error = TorlaVikDiagnosticProbes.ErrorCode(e);
            return null;
        }
    }

    public string Observe(bool available, string network, long tick)
    {
        var hadSample = _available;
        // A change counts only when the network was up before, is still up, and the snapshot
        // string differs.
        var changed = available && hadSample == true && _network != network;
        // More than 30,000 tick units since the last call flags a pause, e.g. ticks 10,000 then
        // 45,000; the checked subtraction throws on overflow.
        var paused = _lastTick.HasValue && checked(tick - _lastTick.Value) > 30_000;
        _available = available;
        _network = network;
        _lastTick = tick;
        if (!hadSample.HasValue) return null;
        // The order sets priority: offline, then restored, then a changed interface set, then
        // resume after a pause, which is reported only while the network is available.
        if (!available && hadSample == true) return "NETWORK_OFFLINE";
        if (available && hadSample == false) return "NETWORK_RESTORED";
        if (changed) return "NETWORK_CHANGED";
        return paused && available ? "MONITOR_RESUMED" : null;
    }

    /// <summary>
    /// Joins interfaces that are up and not loopback as id:addr,addr, sorting both the addresses
    /// and the entries, so the same configuration gives the same string whatever the enumeration
    /// order.
    /// </summary>
    public static string Snapshot() =>
        string.Join("|", NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(x => x.Id + ":" + string.Join(",", x.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).OrderBy(a => a)))
            .OrderBy(x => x));
}

/// <summary>枚举受系统保留检查并等端口查询的成本限制。</summary>
public static class TorlaVikPortAllocator
{
    /// <summary>
    /// Returns the first candidate the callback accepts, trying at most 256 candidates and stopping
    /// after about three seconds.
    /// </summary>
    public static int FindAvailable(int preferred, int maximumOffset, Func<int, bool> isGroupAvailable)
    {
        ArgumentNullException.ThrowIfNull(isGroupAvailable);
        if (maximumOffset is < 0 or > 1000) throw new ArgumentOutOfRangeException(nameof(maximumOffset));
        const int highest = 65_000;
        var last = checked(highest - maximumOffset);
        // A preferred port outside 1024..last falls back to 11808; e.g. with maximumOffset 10,
        // last is 64,990.
        if (preferred < 1024 || preferred > last) preferred = 11808;

        var stopwatch = Stopwatch.StartNew();
        HashSet<int> seen = [];
        var span = checked(last - 1024 + 1);
        for (var attempt = 0; attempt < 256 && stopwatch.Elapsed < TimeSpan.FromSeconds(3); attempt++)
        {
            // The first 64 attempts walk consecutive ports from the preferred one; later attempts
            // jump by multiples of span/192. E.g. with maximumOffset 0, span is 63,977 and
            // span/192 is 333, so attempt 64 tries preferred+333 and attempt 65 tries
            // preferred+666.
            var step = attempt < 64 ? attempt : checked((attempt - 63) * (span / 192));
            // The modulo wraps past last back to 1024, so every candidate stays within 1024..last.
            var candidate = checked(1024 + ((preferred - 1024 + step) % span));
            // The seen set skips repeats caused by wrapping, so the callback is never asked about
            // the same port twice.
            if (seen.Add(candidate) && isGroupAvailable(candidate)) return candidate;
        }
        throw new InvalidOperationException("未能在限定时间和候选范围内找到可用的本地端口组。请检查端口占用或系统端口权限；未使用未经验证的备用端口。");
    }
}

/// <summary>跟踪本次实际写入系统代理的端口组；无端点的规则表属于独立设置，不能据此判定为本程序拥有。</summary>
public sealed class TorlaVikProxyOwnership
{
    /// <summary>
    /// Guarded by locking the set itself in every member that touches it.
    /// </summary>
    private readonly HashSet<int> _ports = [];

    public void Remember(int port)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        lock (_ports) _ports.Add(port);
    }

    public bool Matches(int enabled, string server, string pac)
    {
        // Only an enabled manual proxy without a PAC script can be claimed.
        if (enabled != 1 || !string.IsNullOrWhiteSpace(pac)) return false;
        lock (_ports) return MatchesPorts(server, _ports);
    }

    public static bool MatchesPorts(string server, IEnumerable<int> ports)
    {
        var endpoints = TorlaVikDiagnosticProbes.ParseProxyEndpoints(server);
        // A server string that does not parse into endpoints is never claimed.
        if (endpoints == null) return false;
        var known = ports.ToHashSet();
        // Every endpoint must use a remembered port; a single foreign port means the setting is
        // not claimed.
        return endpoints.All(endpoint => known.Contains(endpoint.Port));
    }

    public void Clear()
    {
        lock (_ports) _ports.Clear();
    }
}

/// <summary>保存进程内联网健康结论，确保远端故障会被关键复测特征码引用。</summary>
public sealed class TorlaVikRuntimeHealthState
{
    /// <summary>
    /// Capped at 2, so a long run of failures cannot overflow the counter.
    /// </summary>
    private int _failures;
    private string _warning;

    public TorlaVikRuntimeHealthState(string initialWarning = "")
    {
        _warning = initialWarning;
    }

    /// <summary>HTTP 与系统代理复测分别独立防抖；修复后下一次全部通过立即清除警告。</summary>
    public string Observe(string warning)
    {
        if (warning.Length == 0)
        {
            _failures = 0;
            if (_warning.Length == 0) return null;
            _warning = string.Empty;
            return "HTTP 与系统代理联网复测已恢复。";
        }

        _failures = Math.Min(2, _failures + 1);
        // Two consecutive failures are needed, and a repeat of the active warning is suppressed.
        // E.g. A, A returns the message on the second call and a third A returns null; a different
        // text after that is reported at once.
        if (_failures < 2 || warning == _warning) return null;
        _warning = warning;
        return "连续两次联网检测未通过；" + warning;
    }
}

/// <summary>关闭路径的单次回收副作用不能中止；失败摘要由调用方集中审计。</summary>
public static class TorlaVikShutdownSteps
{
    /// <summary>
    /// Runs the steps in order, awaiting each one; a failing step is logged and collected, and
    /// later steps still run.
    /// </summary>
    public static async Task<IReadOnlyList<Exception>> RunAsync(params Func<Task>[] steps)
    {
        List<Exception> failures = [];
        foreach (var step in steps)
        {
            try { await step(); }
            catch (Exception e)
            {
                failures.Add(e);
                Logging.SaveLog("Shutdown.StepFailed", e);
            }
        }
        return failures;
    }
}
