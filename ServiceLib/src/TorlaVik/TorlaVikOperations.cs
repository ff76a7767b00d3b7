using System.Collections.Concurrent;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace ServiceLib.TorlaVik;

public static class TorlaVikConnectionTransition
{
    /// <summary>停止操作先清理本机代理和核心，再尝试通知服务器；任一步失败都汇总上报。</summary>
    public static async Task StopAsync(Func<Task<string>> cleanup, Func<Task> disconnect)
    {
        var errors = new List<Exception>();
        try
        {
            await cleanup();
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }
        try
        {
            await disconnect();
        }
        catch (Exception ex)
        {
            errors.Add(ex);
        }
        if (errors.Count > 0)
        {
            throw new AggregateException("断开未完全确认，请检查本地清理及服务器断开结果。", errors);
        }
    }

    /// <summary>
    /// 应用新模式；失败时先执行清理。清理失败时上报双重失败，绝不重启旧模式，
    /// 以免遗留孤儿进程或代理端口冲突；清理成功后才尝试恢复旧模式。
    /// </summary>
    public static async Task ApplyAsync(
        Func<Task> apply,
        Func<Task<string>> cleanup,
        Func<Task> rollback)
    {
        try
        {
            await apply();
        }
        catch (Exception failure)
        {
            string cleanupResult;
            try
            {
                cleanupResult = await cleanup();
            }
            catch (Exception cleanupFailure)
            {
                if (failure is OperationCanceledException)
                {
                    // 记录清理错误码后原样传播取消。
                    failure.Data["CleanupError"] = TorlaVikDiagnosticProbes.ErrorCode(cleanupFailure);
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
                }
                throw new InvalidOperationException(
                    "切换失败且清理未完成（" + TorlaVikDiagnosticProbes.ErrorCode(cleanupFailure) + "），未尝试重启旧模式，以免遗留进程或代理冲突。",
                    new AggregateException(failure, cleanupFailure));
            }
            // 清理完成后恢复上一种模式（取消也一样，恢复后再原样传播取消）。
            try
            {
                await rollback();
            }
            catch (Exception rollbackFailure)
            {
                // 新模式可能已经部分写参，再清理一次，避免恢复失败后留下不一致的系统代理。
                try
                {
                    cleanupResult = await cleanup();
                }
                catch (Exception finalCleanupFailure)
                {
                    throw new InvalidOperationException(
                        "切换、旧模式恢复及最终清理均失败，需要检查残留系统代理。",
                        new AggregateException(failure, rollbackFailure, finalCleanupFailure));
                }
                throw new InvalidOperationException(
                    "切换失败且旧模式恢复失败（" + TorlaVikDiagnosticProbes.ErrorCode(rollbackFailure) + "）。" + cleanupResult,
                    new AggregateException(failure, rollbackFailure));
            }
            if (failure is OperationCanceledException)
            {
                throw;
            }
            throw new InvalidOperationException(
                "切换失败，已恢复旧模式的核心。" + cleanupResult,
                failure);
        }
    }
}

public sealed class TorlaVikCoreRecoveryException : InvalidOperationException
{
    public TorlaVikCoreRecoveryException(string code, string recoveryResult)
        : base(recoveryResult)
    {
        Code = code;
        RecoveryResult = recoveryResult;
    }

    public string Code { get; }
    public string RecoveryResult { get; }
}

public static class TorlaVikCoreFileRecovery
{
    public const string PinnedXrayHash =
        "15C2D007954AC53BA69B80EC91242786B3C0B71D52649165B4CA1D5CC96EF8F1";

    public static async Task<bool> CopyVerifiedAsync(
        string source,
        string target,
        string expectedHash,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var temporary = target + ".recovery-" + Guid.NewGuid().ToString("N") + ".exe";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            File.Copy(source, temporary, false);
            var hash = Convert.ToHexString(
                SHA256.HashData(await File.ReadAllBytesAsync(temporary, token)));
            if (!hash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            token.ThrowIfCancellationRequested();
            File.Move(temporary, target, true);
            if (!File.Exists(target))
            {
                throw new FileNotFoundException("CORE_DISAPPEARED_AFTER_RESTORE");
            }
            return true;
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch { }
        }
    }
}

public sealed record TorlaVikDiagnosticCause(string Code, string Stage, string Certainty, string Message, string Boundary);

public static class TorlaVikDiagnosticAnalysis
{
    public const string EngineVersion = "4.3.0-20261022";

    private const string UnknownBoundary = "现有证据不能区分本机过滤、运营商链路与远端故障，不能断言是防火墙或节点宕机。";

    public static TorlaVikDiagnosticCause Analyze(TorlaVikDiagnosticResult result)
    {
        var checks = result.Checks;
        var blocker = checks.LastOrDefault(x => x.Check == "connection_api" && x.Status == "fail");
        if (blocker is not null) return Cause(blocker, "");
        var failure = checks.LastOrDefault(x => x.Check == "connection_failure" && x.Status == "fail");
        if (failure is not null) return Cause(failure, "");
        if (result.InternetVerified)
            return new("INTERNET_VERIFIED", "complete", "verified", "最终节点出站、本地代理和当前进程系统代理请求均通过。",
                "修复前异常仍保留在证据中；不能反推初始根因，也不代表所有应用均可联网。");
        var terminal = checks.LastOrDefault(x => x.Check is "completion" or "cleanup" or "initialization");
        if (terminal is not null) return Cause(terminal, "");
        var preRunBlocker = checks.LastOrDefault(x => x.Status is "fail" &&
            x.Code is "DIRECTORY_NOT_WRITABLE" or "OTHER_PROXY_ACTIVE");
        preRunBlocker ??= checks.LastOrDefault(x => x.Check == "authorization" && x.Status == "fail");
        if (preRunBlocker is not null) return Cause(preRunBlocker, "");
        var core = checks.LastOrDefault(x => x.Check is "core_executable" or "core_executable_retest");
        if (core?.Status == "fail") return Cause(core, "");
        var api = checks.LastOrDefault(x => x.Check is "api" or "api_retest");
        if (api?.Status == "fail" && !checks.Any(x => x.Check == "current_proxy")) return Cause(api, UnknownBoundary);
        var scopeStart = checks.FindLastIndex(x => x.Check == "forced_outbound_run");
        var scope = scopeStart >= 0 ? checks.Skip(scopeStart).ToArray() : checks.ToArray();
        var forcedResult = scope.LastOrDefault(x => x.Check == "forced_outbound_result");
        var forcedPassed = forcedResult?.Status == "pass" || (forcedResult == null &&
            scope.Any(x => x.Check is "forced_outbound" or "forced_outbound_retest" && x.Status == "pass"));
        if (!forcedPassed)
        {
            // 本次强制出站失败时，按本次作用域内离出站最近的证据分类。
            var localFinal = scope.LastOrDefault(x => x.Check is "isolated_core_log" or "config_validation" && x.Status != "pass" &&
                x.Code is "TLS_PIN_MISMATCH" or "TLS_CERTIFICATE_FAILED" or "NODE_AUTH_REJECTED" or "ROUTING_ASSET_FAILED" or
                "CORE_CONFIG_INCOMPATIBLE" or "CORE_CONFIG_INVALID" or "XRAY_ALLOW_INSECURE_REMOVED");
            if (localFinal is not null)
                return Cause(localFinal, "");
            var node = checks.LastOrDefault(x => x.Check == "node_tcp" && x.Status != "pass");
            if (node is not null && node.Status != "skipped") return Cause(node, UnknownBoundary);
        }
        var local = checks.LastOrDefault(x => x.Check is "socks" or "socks_retest");
        if (local is not null && local.Status != "pass") return Cause(local, "");
        if (forcedPassed)
        {
            // 系统代理环节优先于应用层通用探针归因，否则会把系统代理丢失误判成“网络受限”。
            var systemProxy = checks.LastOrDefault(x => x.Check == "system_proxy");
            if (systemProxy?.Status == "fail") return Cause(systemProxy, "");
            var systemRequest = checks.Any(x => x.Check == "system_request" && x.Status == "pass")
                ? null
                : checks.LastOrDefault(x => x.Check == "system_request" && x.Status != "pass");
            if (systemRequest is not null) return Cause(systemRequest, "");
        }
        var startup = checks.LastOrDefault(x => x.Check == "startup");
        if (startup is not null) return Cause(startup, "");
        var finalLog = scope.LastOrDefault(x => x.Check == "isolated_core_log");
        if (finalLog is not null) return Cause(finalLog, UnknownBoundary);
        return new("CAUSE_UNCONFIRMED", "proxy_traffic", "unconfirmed", "代理联网未获完整验证，尚无足够证据确定根因。",
            UnknownBoundary);
    }

    public static string SafeMessage(TorlaVikDiagnosticCheck check) => check.Check switch
    {
        "authorization" => "节点接口拒绝授权，业务返回码：" + check.Code,
        "directory" => "应用运行目录无法写入，请完整解压到当前用户可写目录。",
        "core_executable" or "core_executable_retest" => check.Status == "pass"
            ? "核心执行检查通过；版本 " + Regex.Match(check.Message, @"\d+\.\d+\.\d+[\w.-]*").Value
            : "核心执行失败：" + ExplainExecution(check.Code),
        _ => check.Message,
    };

    private static string ExplainExecution(string code) => code switch
    {
        "CORE_FILE_MISSING" => "未找到核心文件，需要完整解压发布包或恢复核心。",
        "WIN32_5" => "Windows 拒绝执行访问（错误 5）；需核对文件权限或安全策略，不能仅凭此项认定杀毒软件拦截。",
        "WIN32_193" => "不是有效的 Windows 可执行文件（错误 193）；需核对系统架构与核心文件完整性。",
        "WIN32_216" => "核心与当前 Windows 架构不兼容（错误 216）。",
        "WIN32_740" => "该可执行文件要求提升权限（错误 740）。",
        "WIN32_225" or "WIN32_226" => "Windows 报告文件包含病毒或潜在不需要的软件；不要自动关闭安全软件，请核对可信安装包。",
        "CORE_PROCESS_TIMEOUT" => "核心版本检查超过 6 秒仍未完成。",
        _ => code,
    };

    public static IReadOnlyList<string> CreateEvents(TorlaVikDiagnosticResult result)
    {
        var cause = Analyze(result) with { Message = Limit(Analyze(result).Message, 450) };
        var options = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
        string Encode(string section, int part, object data) => JsonSerializer.Serialize(new
        {
            schema_version = 4,
            engine_version = EngineVersion,
            report_id = result.Id,
            idempotency_key = result.Id + ":" + part,
            section,
            part,
            capture_started_at = result.StartedAt.ToUnixTimeSeconds(),
            client = new { platform = "windows", api_version = TorlaVikVersion.ApiVersion, os_version = Environment.OSVersion.Version.ToString() },
            proxy_verified = result.InternetVerified,
            data
        }, options);
        var parts = new List<string>
        {
            Encode("conclusion", 0, new
            {
                cause,
                summary = Limit(result.Summary, 450),
                checks = result.Checks.Count,
                repairs = result.Repairs.Count,
                interpretation = "observed=故障现象有直接证据；verified=最终复测通过；unconfirmed=根因未确定。修复前记录不代表当前仍故障。"
            })
        };
        object[] evidence = result.Checks.Select(x => (object)new
        {
            type = "check",
            check = x.Check,
            status = x.Status,
            code = x.Code,
            label = x.Label,
            message = Limit(SafeMessage(x), 450),
            elapsed_ms = x.ElapsedMs
        }).Concat(result.Repairs.Select(x => (object)new { type = "repair", message = Limit(x, 450) })).ToArray();
        var current = new List<object>();
        foreach (var item in evidence)
        {
            current.Add(item);
            if (Encode("evidence", parts.Count, current).Length <= 3700) continue;
            current.RemoveAt(current.Count - 1);
            parts.Add(Encode("evidence", parts.Count, current));
            current = new List<object> { item };
        }
        if (current.Count > 0) parts.Add(Encode("evidence", parts.Count, current));
        for (var i = 0; i < parts.Count; i++)
        {
            var section = JsonNode.Parse(parts[i])!.AsObject();
            section["part_count"] = parts.Count;
            parts[i] = section.ToJsonString(options);
        }
        if (parts.Any(x => x.Length > 3800)) throw new InvalidOperationException("Diagnostic event exceeds server limit");
        return parts;
    }

    private static string Limit(string text, int length) => text.Length > length
        ? text[..(char.IsHighSurrogate(text[length - 1]) ? length - 1 : length)] + "（节选，完整内容见本地报告）"
        : text;

    internal static TorlaVikDiagnosticCause Cause(TorlaVikDiagnosticCheck check, string boundary =
        "此结论仅适用于本次检查，不代表所有应用或目标网站。")
    {
        return new(check.Code, check.Check, "observed", SafeMessage(check), boundary);
    }
}
