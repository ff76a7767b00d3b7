namespace ServiceLib.TeltaRen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class TeltaRenDiagnosticAnalysis
{
    public const string EngineVersion = "4.2.0-20260924";
    private const string UnknownBoundary = "现有证据不能区分本机过滤、运营商链路与远端故障，不能断言是防火墙或节点宕机。";

    public static TeltaRenDiagnosticCause Analyze(TeltaRenDiagnosticResult result)
    {
        var checks = result.Checks;
        // 明确的坏输入优先于环境噪声；修复后最终成功则只发布恢复完成，保留修复前事实在 report。
        if (result.InternetVerified) return new("INTERNET_VERIFIED", "complete", "verified", "最终节点出站、本地代理和当前进程系统代理请求均通过。", "修复前异常仍保留在证据中；不能反推初始根因，也不代表所有应用均可联网。");

        var fatal = checks.LastOrDefault(x => x.Check is "completion" or "cleanup" or "initialization");
        if (fatal is not null) return Cause(fatal, "");
        var setup = checks.LastOrDefault(x => x.Status == "fail" && x.Code is "DIRECTORY_NOT_WRITABLE" or "OTHER_PROXY_ACTIVE") ?? checks.LastOrDefault(x => x.Check is "authorization" && x.Status == "fail");
        if (setup is not null) return Cause(setup, "");
        var core = checks.LastOrDefault(x => x.Check is "core_executable" or "core_executable_retest");
        if (core?.Status == "fail") return Cause(core, "");
        var api = checks.LastOrDefault(x => x.Check is "api" or "api_retest");
        if (api?.Status == "fail" && !checks.Any(x => x.Check == "current_proxy")) return Cause(api, UnknownBoundary);

        var forcedMark = checks.FindLastIndex(x => x.Check == "forced_outbound_run");
        var observations = forcedMark >= 0 ? checks.Skip(forcedMark).ToArray() : checks.ToArray();
        var forcedResult = observations.LastOrDefault(x => x.Check == "forced_outbound_result");
        var forcedOutboundPassed = forcedResult?.Status == "pass" || (forcedResult == null && observations.Any(x => x.Check is "forced_outbound" or "forced_outbound_retest" && x.Status == "pass"));
        if (!forcedOutboundPassed)
        {
            // 本地节点 TCP 成功不证明 TLS/REALITY/认证路径正确；这些更具体误配置必须先于防火墙式兜底。
            TeltaRenDiagnosticCheck? node = observations.LastOrDefault(x => x.Check is "isolated_core_log" or "config_validation" && x.Status != "pass" && x.Code is "TLS_PIN_MISMATCH" or "TLS_CERTIFICATE_FAILED" or "NODE_AUTH_REJECTED" or "ROUTING_ASSET_FAILED" or "CORE_CONFIG_INCOMPATIBLE" or "CORE_CONFIG_INVALID" or "XRAY_ALLOW_INSECURE_REMOVED");
            if (node is not null) return Cause(node, "");

            var tcp = checks.LastOrDefault(x => x.Check == "node_tcp" && x.Status != "pass");
            if (tcp is not null && tcp.Status != "skipped") return Cause(tcp, UnknownBoundary);
        }

        TeltaRenDiagnosticCheck? proxy = checks.LastOrDefault(x => x.Check is "socks" or "socks_retest");
        if (proxy is not null && proxy.Status != "pass") return Cause(proxy, "");
        if (forcedOutboundPassed)
        {
            var systemProxy = checks.LastOrDefault(x => x.Check == "system_proxy");
            if (systemProxy?.Status == "fail") return Cause(systemProxy, "");
            var request = checks.Any(x => x.Check == "system_request" && x.Status == "pass") ? null : checks.LastOrDefault(x => x.Check == "system_request" && x.Status != "pass");
            if (request is not null) return Cause(request, "");
        }

        var startup = checks.LastOrDefault(x => x.Check == "startup");
        if (startup is not null) return Cause(startup, "");
        var isolated = observations.LastOrDefault(x => x.Check == "isolated_core_log");
        if (isolated is not null) return Cause(isolated, UnknownBoundary);
        return new("CAUSE_UNCONFIRMED", "proxy_traffic", "unconfirmed", "代理联网未获完整验证，尚无足够证据确定根因。", UnknownBoundary);
    }

    public static string SafeMessage(TeltaRenDiagnosticCheck check) => check.Check switch
    {
        "authorization" => "节点接口拒绝授权，业务返回码：" + check.Code,
        "directory" => "应用运行目录无法写入，请完整解压到当前用户可写目录。",
        "core_executable" or "core_executable_retest" => check.Status == "pass"
            ? "核心执行检查通过；版本 " + Regex.Match(check.Message, @"\d+\.\d+\.\d+[\w.-]*").Value
            : "核心执行失败：" + ExplainExecution(check.Code),
        _ => check.Message
    };

    private static string ExplainExecution(string code) => code switch
    {
        "CORE_FILE_MISSING" => "未找到核心文件，需要完整解压发布包或恢复核心。",
        // Windows 常见低级错误码按语义解释；这里不声称具体软件拦截了进程。
        "WIN32_5" => "Windows 拒绝执行访问（错误 5）；需核对文件权限或安全策略，不能仅凭此项认定杀毒软件拦截。",
        "WIN32_193" => "不是有效的 Windows 可执行文件（错误 193）；需核对系统架构与核心文件完整性。",
        "WIN32_216" => "核心与当前 Windows 架构不兼容（错误 216）。",
        "WIN32_740" => "该可执行文件要求提升权限（错误 740）。",
        "WIN32_225" or "WIN32_226" => "Windows 报告文件包含病毒或潜在不需要的软件；不要自动关闭安全软件，请核对可信安装包。",
        "CORE_PROCESS_TIMEOUT" => "核心版本检查超过 6 秒仍未完成。",
        _ => code
    };

    public static IReadOnlyList<string> CreateEvents(TeltaRenDiagnosticResult result)
    {
        var cause = Analyze(result) with { Message = Limit(Analyze(result).Message, 450) };
        var options = new JsonSerializerOptions { Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        string Encode(string section, int part, object data) => JsonSerializer.Serialize(new
        {
            schema_version=4,
            analysis_engine_version=EngineVersion,
            diagnosis_id=result.Id,
            event_id=result.Id+":"+part,
            section,
            part,
            observed_at=result.StartedAt.ToUnixTimeSeconds(),
            client_context=new{platform="windows",api_version=TeltaRenVersion.ApiVersion,os_version=Environment.OSVersion.Version.ToString()},
            internet_verified=result.InternetVerified,
            data
        }, options);
        var list = new List<string> { Encode("conclusion", 0, new
        {
            cause, outcome=Limit(result.Summary, 450), check_count=result.Checks.Count, repair_count=result.Repairs.Count,
            evidence_boundary="observed=故障现象有直接证据；verified=最终复测通过；unconfirmed=根因未确定。修复前记录不代表当前仍故障。"
        }) };
        object[] records = result.Checks.Select(x => (object)new
        {
            kind="check",
            code=x.Check,
            x.Status,
            reason=x.Code,
            meaning=x.Label,
            detail=Limit(SafeMessage(x), 450),
            duration_ms=x.ElapsedMs
        }).Concat(result.Repairs.Select(x=>(object)new{kind="repair",meaning=Limit(x,450)})).ToArray();
        var buffer = new List<object>();
        foreach (var x in records)
        {
            buffer.Add(x);
            if (Encode("evidence", list.Count, buffer).Length > 3700)
            {
                buffer.RemoveAt(buffer.Count - 1);
                list.Add(Encode("evidence", list.Count, buffer));
                buffer = [x];
            }
        }
        if (buffer.Count > 0) list.Add(Encode("evidence", list.Count, buffer));
        for (var i = 0; i < list.Count; i++)
        {
            var json = JsonNode.Parse(list[i])!.AsObject();
            json["part_count"] = list.Count;
            list[i] = json.ToJsonString(options);
        }
        if (list.Any(x => x.Length > 3800)) throw new InvalidOperationException("Diagnostic event exceeds server limit");
        return list;
    }

    private static string Limit(string text, int length)
    {
        if (text.Length <= length) return text;
        // 截断 JSON 字符串不能落在代理对中间，否则离线补传会永久生成不可解析事件。
        return text[..(char.IsHighSurrogate(text[length - 1]) ? length - 1 : length)] + "（节选，完整内容见本地报告）";
    }

    internal static TeltaRenDiagnosticCause Cause(TeltaRenDiagnosticCheck check, string boundary = "此结论仅适用于本次检查，不代表所有应用或目标网站。") => new(check.Code, check.Check, "observed", SafeMessage(check), boundary);
}

public sealed class TeltaRenDiagnosticOutbox
{
    private readonly string _directory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public TeltaRenDiagnosticOutbox(string directory) => _directory = directory;

    public async Task EnqueueAsync(string owner, string id, IReadOnlyList<string> events, CancellationToken token = default)
    {
        if (!Regex.IsMatch(id, "^[a-zA-Z0-9-]{1,80}$") || events.Count==0 || events.Any(x => x.Length > 3800)) throw new ArgumentException("Invalid diagnostic envelope");
        await _gate.WaitAsync(token);
        try
        {
            Directory.CreateDirectory(_directory);
            // 若名称碰撞，保留原始同意与证据，不覆盖另一次诊断。
            var path = Path.Combine(_directory, id + ".json");
            if (!File.Exists(path)) await SaveAsync(path, new(owner, id, events.ToArray()));
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> FlushAsync(string owner, string? diagnosisId, Func<string, CancellationToken, Task<bool>> send, CancellationToken token, Func<Envelope, Task>? delivered = null)
    {
        await _gate.WaitAsync(token);
        try
        {
            if (!Directory.Exists(_directory)) return true;
            var readable = true;
            foreach (var path in Directory.EnumerateFiles(_directory, "*.json").OrderBy(x => x))
            {
                token.ThrowIfCancellationRequested();
                if (diagnosisId is not null && Path.GetFileNameWithoutExtension(path) != diagnosisId) continue;
                Envelope? message;
                try
                {
                    message = JsonSerializer.Deserialize<Envelope>(await File.ReadAllTextAsync(path, token));
                }
                catch (JsonException)
                {
                    // 本地持久化故障不是网络成功；保留待发文件并明确告知调用方无法信任同意字段。
                    readable = false;
                    continue;
                }
                if (message is null || message.Events is null || message.Next < 0 || message.Next > message.Events.Length)
                {
                    readable = false;
                    continue;
                }
                if (message is null || message.Owner != owner || (diagnosisId is not null && message.DiagnosisId != diagnosisId)) continue;
                for (var i = message.Next; i < message.Events.Length; i++)
                {
                    // 同一诊断按序重放；过期证据消失或已接受条目可能重复，服务端必须保留第一次。
                    if (!await send(message.Events[i], token)) return false;
                    message = message with { Next = i + 1 };
                    await SaveAsync(path, message);
                }
                File.Delete(path);
                if (delivered is not null) await delivered(message);
            }
            return readable;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task SaveAsync(string path, Envelope envelope)
    {
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(envelope), CancellationToken.None);
        File.Move(temporary, path, true);
    }

    public sealed record Envelope(string Owner, string DiagnosisId, string[] Events, int Next = 0);
}
