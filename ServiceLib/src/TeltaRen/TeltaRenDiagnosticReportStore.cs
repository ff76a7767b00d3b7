/*
 * Writes a diagnostic result to disk as a JSON report and a plain-text report, trying a primary
 * directory and then a fallback one. SaveAsync clears the result's path and error fields first.
 * For each directory it writes each file to a .tmp sibling and moves it into place, recording
 * paths and errors back on the same result object. The text report comes from ToDisplayText, which
 * reads those path fields, so they are assigned before the text is rendered. The remaining types
 * hold checks, network findings and pre-connection evidence.
 */
namespace ServiceLib.TeltaRen;

/// <summary>
/// 诊断报告存储
/// </summary>
public static class TeltaRenDiagnosticReportStore
{
    /// <summary>
    /// Write failures inside the loop are caught and reported through ReportPath, TextReportPath
    /// and ReportSaveError on the result rather than thrown.
    /// </summary>
    public static async Task SaveAsync(TeltaRenDiagnosticResult result, string primaryDirectory, string fallbackDirectory)
    {
        // Cleared first so that paths from an earlier save cannot be mistaken for this attempt's
        // output; the catch block relies on ReportPath staying empty until the JSON move succeeds.
        result.ReportPath = string.Empty;
        result.TextReportPath = string.Empty;
        result.ReportSaveError = string.Empty;
        var failures = new List<string>();
        // Distinct is case-insensitive, so when both arguments name the same directory it is tried
        // only once and failures then holds a single code.
        foreach (var directory in new[] { primaryDirectory, fallbackDirectory }.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The list is per directory, so the finally block removes only this attempt's leftover
            // .tmp files.
            var temporaryPaths = new List<string>();
            try
            {
                Directory.CreateDirectory(directory);
                // The name is built from the result's fixed Id and StartedAt, so saving the same
                // result again targets the same file names and the overwriting moves replace the
                // earlier files.
                var baseName = $"teltaren-diagnostic-{result.StartedAt:yyyyMMdd-HHmmss}-{result.Id}";
                var jsonPath = Path.Combine(directory, baseName + ".json");
                var textPath = Path.Combine(directory, baseName + ".txt");
                var jsonTemp = jsonPath + ".tmp";
                temporaryPaths.Add(jsonTemp);
                await File.WriteAllTextAsync(jsonTemp, JsonSerializer.Serialize(new
                {
                    diagnostics_version = 4,
                    app_build = "4.2.0-20260924",
                    diagnostic_id = result.Id,
                    started_at = result.StartedAt.ToUnixTimeSeconds(),
                    summary = result.Summary,
                    internet_verified = result.InternetVerified,
                    upload_status = result.UploadStatus,
                    report_succeeded = result.ReportSucceeded,
                    primary_cause = TeltaRenDiagnosticAnalysis.Analyze(result),
                    environment = new
                    {
                        platform = "windows",
                        api_version = TeltaRenVersion.ApiVersion,
                        version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                        os = Environment.OSVersion.Version.ToString()
                    },
                    checks = result.Checks,
                    repairs = result.Repairs,
                    coverage_note = "仅覆盖本次已完成检查；第三方过滤、企业策略、应用独立代理及远端故障可能需要人工处理。"
                }, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                }));
                // The JSON appears under its final name only after it is fully written; an
                // interrupted write leaves just the .tmp file.
                File.Move(jsonTemp, jsonPath, true);
                // Both paths are set before ToDisplayText runs below, so the text report lists its
                // own location and the JSON path.
                result.ReportPath = jsonPath;
                result.TextReportPath = textPath;
                var textTemp = textPath + ".tmp";
                temporaryPaths.Add(textTemp);
                await File.WriteAllTextAsync(textTemp, result.ToDisplayText(), new UTF8Encoding(false));
                File.Move(textTemp, textPath, true);
                // A non-empty failures list means an earlier directory failed and this one is the
                // fallback. The note is set after the text file is written, so it shows in later
                // displays but not in the saved text.
                if (failures.Count > 0)
                    result.ReportSaveError = "原报告目录不可写，已改存到当前用户本地目录。";
                return;
            }
            catch (Exception ex)
            {
                failures.Add(TeltaRenDiagnosticProbes.ErrorCode(ex));
                // This branch is reached when the JSON move succeeded in this directory but the
                // text step failed. The method returns here instead of trying the fallback, so the
                // saved JSON is kept.
                if (result.ReportPath.IsNotEmpty() && File.Exists(result.ReportPath))
                {
                    // JSON 已经可发给客服；文字报告失败不能再清除这份有效报告。
                    result.TextReportPath = string.Empty;
                    result.ReportSaveError = "JSON 已保存，文字报告生成失败：" + TeltaRenDiagnosticProbes.ErrorCode(ex);
                    return;
                }
                // No JSON was saved in this directory, so the partial state is dropped and the
                // next directory is tried.
                result.ReportPath = string.Empty;
                result.TextReportPath = string.Empty;
            }
            finally
            {
                // This also runs on success. After a successful move the .tmp file no longer
                // exists, so only files left by a failed write are deleted, and delete errors are
                // ignored.
                foreach (var temporaryPath in temporaryPaths)
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            }
        }
        // Reached only when no directory produced a JSON report. With two failing directories, the
        // message lists both error codes joined by the separator.
        result.ReportSaveError = "报告保存失败：" + string.Join("；", failures) + "。请截图当前结果发送给客服。";
    }

}

/// <summary>
/// 诊断结果
/// </summary>
public sealed class TeltaRenDiagnosticResult
{
    /// <summary>
    /// Fixed per instance and also used in the report file names.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Captured in UTC at construction, then formatted into the file name and serialized as Unix
    /// seconds.
    /// </summary>
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;

    public List<TeltaRenDiagnosticCheck> Checks { get; } = [];
    public List<string> Repairs { get; } = [];

    public string Summary { get; set; } = string.Empty;
    public bool InternetVerified { get; set; }
    public string ReportPath { get; set; } = string.Empty;
    public string TextReportPath { get; set; } = string.Empty;
    public string ReportSaveError { get; set; } = string.Empty;
    public string UploadStatus { get; set; } = "等待自动上报；本地报告可发送给客服。";
    public bool ReportSucceeded { get; set; }

    public string ToDisplayText()
    {
        // Only these four statuses count as issues; pass, info and any other value appear only in
        // the full detail section.
        var issues = Checks.Where(x => x.Status is "fail" or "warning" or "unknown" or "skipped").ToArray();
        var primaryCause = TeltaRenDiagnosticAnalysis.Analyze(this);
        var lines = new List<string>
        {
            Summary,
            $"主要结论：{primaryCause.Message}（{primaryCause.Code}）\n判定边界：{primaryCause.Boundary}",
            "发现的问题（含修复前的记录）"
        };
        // When there are no issues, a fixed note says that unchecked areas are not counted as
        // passed.
        lines.AddRange(issues.Length == 0 ? ["已完成检查中没有记录到异常；未检查的范围不视为通过。"] : issues.Select(FormatCheck));
        lines.Add("执行的修复与处理结果");
        lines.AddRange(Repairs.Count > 0 ? Repairs : ["本次未执行修复动作；检查通过不等于执行过修复。"]);
        lines.Add("检查及复测明细");
        lines.AddRange(Checks.Select(FormatCheck));
        lines.Add("检测范围：当前代理请求通过不代表所有应用都可联网。WPAD 自动代理发现、拨号/VPN 独立代理设置、第三方过滤、节点 UDP 和大数据包传输未完整验证；未自动修复的项目需要结合报告由客服处理。");
        lines.Add("上报状态：" + UploadStatus);
        if (ReportSaveError.IsNotEmpty()) lines.Add(ReportSaveError);
        // The diagnostic id and report path are shown only when a JSON report was saved.
        if (ReportPath.IsNotEmpty()) lines.Add($"诊断编号：{Id}\n报告文件：{ReportPath}\n请将本次诊断报告发给客服，不需要发送整个程序目录。");
        if (TextReportPath.IsNotEmpty()) lines.Add("文字报告：" + TextReportPath);
        // Sections are separated by a blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    private static string FormatCheck(TeltaRenDiagnosticCheck x) => $"[{StatusText(x.Status)}] {x.Label}：{x.Message}（{x.Code}，{x.ElapsedMs}ms）";
    /// <summary>
    /// A status that is not listed is shown as its raw value.
    /// </summary>
    private static string StatusText(string status) => status switch { "pass" => "通过", "fail" => "失败", "warning" => "待核对", "skipped" => "未验证", "unknown" => "无法确认", "info" => "信息", _ => status };
}

/// <summary>
/// 诊断检查项
/// </summary>
public sealed record TeltaRenDiagnosticCheck(string Check, string Status, string Code, string Label, string Message, long ElapsedMs = 0);

/// <summary>
/// 网络检测结果
/// </summary>
public sealed class TeltaRenNetworkDiagnosticResult
{
    public string PrimaryCode { get; init; } = string.Empty;
    public string PrimaryMessage { get; init; } = string.Empty;
    public List<TeltaRenNetworkDiagnosticEvidence> Evidence { get; init; } = [];
    /// <summary>
    /// Driven by PrimaryCode alone, not by Evidence.
    /// </summary>
    public bool HasIssue => PrimaryCode.IsNotEmpty();
    public bool ReportSucceeded { get; set; }
}

/// <summary>
/// 网络诊断证据
/// </summary>
public sealed class TeltaRenNetworkDiagnosticEvidence
{
    public string Check { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// 连接前诊断结果
/// </summary>
public sealed class TeltaRenPreConnectionDiagnosticResult
{
    public string PrimaryCode { get; set; } = string.Empty;
    public string PrimaryMessage { get; set; } = string.Empty;
    public List<TeltaRenPreConnectionDiagnosticEvidence> Evidence { get; init; } = [];
    public int InitialLocalPort { get; init; }
    public int FinalLocalPort { get; set; }
    public bool ReportSucceeded { get; set; }
    public bool HasIssue => Evidence.Count > 0;
    /// <summary>
    /// False when there is no evidence, because HasIssue must hold first.
    /// </summary>
    public bool AllResolved => HasIssue && Evidence.All(x => x.Resolved);
}

/// <summary>
/// 连接前诊断证据
/// </summary>
public sealed class TeltaRenPreConnectionDiagnosticEvidence
{
    public string Check { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool RepairAttempted { get; set; }
    public bool Resolved { get; set; }
    public string LogExcerpt { get; set; } = string.Empty;
    public string RepairAction { get; set; } = string.Empty;
    public string RepairResult { get; set; } = string.Empty;
}
