/*
 * Builds and sends a small JSON report when an in-app update fails at a stage, at most once per
 * target version and stage. SendAsync first checks Allowed, which needs the opt-in setting and a
 * target-and-stage key absent from the UiItem list. It then asks Body for validated JSON, with
 * Code sanitising the reason, and posts it. Only a 2xx answer adds the key to that list, trims it
 * to twenty and saves the config, so Allowed and SendAsync share that list as their only state.
 * Every failure short of cancellation is logged and swallowed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib;

/// <summary>
/// Tells the catalogue what the in-app updater found, once per version per stage.
///
/// Opt-in: what is sent is this machine's OS and architecture, the two versions, the stage and a
/// short code. Versions are validated against <see cref="VersionPattern"/> here before anything
/// leaves.
/// </summary>
public static class GardarexUpdateReport
{
    public const string Endpoint = "https://updates.example/api/report/update";

    /// <summary>The updater stages a report may name.</summary>
    public static readonly IReadOnlyList<string> Stages =
        ["download", "verify", "stage", "swap", "start", "rollback"];

    /// <summary>
    /// Three dot-separated numbers of up to 4, 4 and 6 digits, optionally followed by a hyphen and
    /// 1 to 20 letters, digits, dots or hyphens. "1.2.3-beta.1" passes; "1.2" and "v1.2.3" do not.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"^\d{1,4}\.\d{1,4}\.\d{1,6}(-[0-9A-Za-z.-]{1,20})?$");
    /// <summary>
    /// Applied after lower-casing, so it removes every run of characters other than a-z, 0-9,
    /// underscore and hyphen.
    /// </summary>
    private static readonly Regex CodeCleaner = new("[^a-z0-9_-]+");

    /// <summary>Lower case, underscored, at most forty characters; `unknown` when nothing is left.</summary>
    public static string Code(string what)
    {
        // For example, " Hash Mismatch! " trims to "Hash Mismatch!", lower-cases and swaps spaces
        // for "hash_mismatch!", and loses the "!" to give "hash_mismatch". A null reason becomes
        // empty and ends as "unknown".
        var code = CodeCleaner.Replace((what ?? string.Empty).Trim().ToLowerInvariant().Replace(' ', '_'), string.Empty)
            .Trim('_', '-');
        if (code.Length > 40)
        {
            code = code[..40];
        }
        return code.Length > 0 ? code : "unknown";
    }

    /// <summary>The JSON that would be sent, or null when either end is not a release string, the stage is unknown, or the platform is not reported.</summary>
    public static string? Body(string from, string to, string stage, string code)
    {
        // The stage must match a Stages entry exactly, including case.
        if (!VersionPattern.IsMatch(from) || !VersionPattern.IsMatch(to) || !Stages.Contains(stage))
        {
            return null;
        }
        // Only Windows and macOS on x64 or arm64 produce a body; any other system or architecture
        // sends nothing.
        var os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : null;
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            _ => null,
        };
        if (os is null || arch is null)
        {
            return null;
        }
        // The reason is passed through Code here too, so the body is sanitised even when Body is
        // called directly.
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["from"] = from,
            ["to"] = to,
            ["os"] = os,
            ["arch"] = arch,
            ["stage"] = stage,
            ["code"] = Code(code),
        };
        return body.ToJsonString();
    }

    /// <summary>Whether the report is opted in and this stage has not yet been reported for this version.</summary>
    public static bool Allowed(Config config, string to, string stage)
        => config.UiItem.GardarexReportUpdateFailures
           && !(config.UiItem.GardarexReportedFailures ?? new()).Contains(to + '|' + stage);

    /// <summary>One report. A failure is logged and swallowed: reporting must never turn into its own failure mode.</summary>
    public static async Task SendAsync(Config config, string from, string to, string stage, string what,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Allowed is checked before Body. A null reason becomes empty, which Code turns into
            // "unknown".
            if (!Allowed(config, to, stage) || Body(from, to, stage, what ?? string.Empty) is not { } body)
            {
                return;
            }
            var result = await GardarexHttp.PostJsonAsync(Endpoint, body, maxBytes: 1024, cancellationToken: cancellationToken);
            // Only a 2xx answer marks the (version, stage) as reported; the last twenty are kept.
            if (result.Status is { } status && status >= System.Net.HttpStatusCode.OK && status < System.Net.HttpStatusCode.MultipleChoices)
            {
                var ui = config.UiItem;
                var reported = ui.GardarexReportedFailures ??= new();
                reported.Add(to + '|' + stage);
                // Removes the oldest entries from the front: with 21 keys, the first one goes. A
                // version and stage older than the last twenty can be reported again.
                if (reported.Count > 20)
                {
                    reported.RemoveRange(0, reported.Count - 20);
                }
                // Saving persists the list, so later runs see the key and do not send the same
                // report again.
                await ServiceLib.Handler.Data.ConfigTextHandler.SaveConfig();
            }
            // Logged for every post that returned, including non-2xx answers, as the numeric
            // status or, when there is none, the error.
            Logging.SaveLog($"Gardarex update report {to}/{stage}: {(result.Status is { } s ? (object)(int)s : result.Error)}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logging.SaveLog(nameof(GardarexUpdateReport), ex);
        }
    }
}
