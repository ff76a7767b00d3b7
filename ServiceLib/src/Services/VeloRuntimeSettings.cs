/*
 * Drives a running Velo core through VeloCtlClient requests: reading status, switching mode and
 * TUN, selecting proxies, updating providers and reloading configuration text with an optional
 * overlay. The confirmed state is copied into the shared Config and published through AppEvents.
 * Every public VeloRuntimeSettings method except ValidateOverlayAsync holds the one-slot semaphore
 * _changes, so these calls run one at a time, and each re-reads the core to confirm the request
 * took effect. Reloads go through ReloadTextLockedAsync, which validates the text, checks the rule
 * count, writes a temporary snapshot into the working directory and sends the core only its file
 * name. VeloSplitDns checks user DNS settings and builds the split-DNS [DNS Server] and [DNS Rule]
 * sections from them and the routing rules.
 */
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Events;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace ServiceLib.Services;

/// <summary>
/// Holds the control client and the shared Config, serialises all core changes and keeps Config in
/// step with what the core reports after each change.
/// </summary>
public sealed class VeloRuntimeSettings
{
    VeloCtlClient _ctl;
    Config _config;
    /// <summary>
    /// One permit only; every locked method acquires it before touching the core and releases it in
    /// finally, and IsChanging reads a count of zero as a call in progress.
    /// </summary>
    readonly SemaphoreSlim _changes = new(1, 1);
    /// <summary>
    /// The overlay that ReloadAsync merges into the main file; it is read and written with Volatile
    /// so HasOverlay can look at it without taking the lock.
    /// </summary>
    VeloConfigOverlay? _overlay;
    readonly string? _mainConfigPath;
    readonly string _workingDirectory;
    /// <summary>
    /// When set, this callback replaces the core's own TUN flag in ReadState and also makes TUN
    /// count as available.
    /// </summary>
    readonly Func<bool>? _externalTunState;
    readonly Func<Task> _persist;
    /// <summary>
    /// When set, ReloadTextLockedAsync forces every enable line of the [Tun] section to this value
    /// before validating.
    /// </summary>
    readonly bool? _startupTunEnabled;

    public VeloRuntimeSettings(
        VeloCtlClient ctl,
        Config config,
        Func<Task>? persist = null,
        string? workingDirectory = null,
        string? mainConfigPath = null,
        Func<bool>? externalTunState = null,
        bool? startupTunEnabled = null)
    {
        _ctl = ctl;
        _config = config;
        _mainConfigPath = mainConfigPath;
        _externalTunState = externalTunState;
        _startupTunEnabled = startupTunEnabled;
        // Resolved to a full path once; reload snapshots are written here and the core receives
        // only their names.
        _workingDirectory = Path.GetFullPath(workingDirectory ?? Utils.GetBinConfigPath());
        // The default persist step saves Config and throws if SaveConfig returns nonzero. By then
        // the core has already changed, so callers can see an exception even though the new
        // setting is live.
        _persist = persist ?? (async () =>
        {
            if (await ConfigHandler.SaveConfig(_config) != 0)
            {
                throw new IOException("内核设置已生效，但保存配置失败，请检查文件权限。");
            }
        });
    }
    public VeloCtlClient Control => _ctl;
    public string? MainConfigPath => _mainConfigPath;
    public bool HasOverlay => Volatile.Read(ref _overlay) != null;

    /// <summary>
    /// A point-in-time reading only; it may change right after it is returned.
    /// </summary>
    public bool IsChanging => _changes.CurrentCount == 0;

    /// <summary>
    /// Builds a new list on each call, with one entry per mode that ParseMode accepts, using the
    /// velocore: id prefix.
    /// </summary>
    public static List<RoutingItem> RoutingChoices() =>
    [
        new()
        {
            Id = "velocore:rule",
            Remarks = "绕过大陆"
        },
        new()
        {
            Id = "velocore:global",
            Remarks = "全局"
        },
        new()
        {
            Id = "velocore:direct",
            Remarks = "直连"
        }
    ];

    /// <summary>
    /// The match is exact and case-sensitive, so "Rule", null or any unknown text throws
    /// IOException. A core reporting an unexpected mode therefore fails the same way as a failed
    /// request.
    /// </summary>
    public static ERuleMode ParseMode(string? value) => value switch
    {
        "rule" => ERuleMode.Rule,
        "global" => ERuleMode.Global,
        "direct" => ERuleMode.Direct,
        _ => throw new IOException("Unknown Velo mode: " + value)
    };

    /// <summary>
    /// SetModeAsync calls this before taking the lock, so an unsupported enum value throws without
    /// contacting the core.
    /// </summary>
    public static string ModeName(ERuleMode mode) => mode switch
    {
        ERuleMode.Rule => "rule",
        ERuleMode.Global => "global",
        ERuleMode.Direct => "direct",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), "Velo requires rule, global or direct.")
    };

    /// <summary>
    /// Takes no lock itself; every caller already holds _changes. A missing mode field reaches
    /// ParseMode as null and throws.
    /// </summary>
    async Task<VeloRuntimeState> ReadState(CancellationToken token)
    {
        var status = await _ctl.RequestAsync("status", null, token);
        var mode = ParseMode(status["mode"]?.GetValue<string>());
        // Precedence: the external callback, then the core's tunEnabled field, then false when the
        // field is absent.
        var tun = _externalTunState?.Invoke() ?? status["tunEnabled"]?.GetValue<bool>() ?? false;
        var tunAvailable = _externalTunState is not null
            || (status["tunAvailable"]?.GetValue<bool>() ?? false);
        return new VeloRuntimeState(mode, tun, tunAvailable);
    }

    /// <summary>
    /// Publishes the state before persisting, so subscribers have been notified even when the save
    /// then throws.
    /// </summary>
    private async Task AcceptState(VeloRuntimeState state, bool save)
    {
        _config.ClashUIItem.RuleMode = state.Mode;
        _config.TunModeItem.EnableTun = state.TunEnabled;
        AppEvents.VeloRuntimeStateChanged.Publish(state);
        if (save)
        {
            await _persist();
        }
    }

    /// <summary>
    /// By default only Config and subscribers are updated; pass save to also write the
    /// configuration.
    /// </summary>
    public async Task<VeloRuntimeState> RefreshStateAsync(bool save = false, CancellationToken token = default)
    {
        await _changes.WaitAsync(token);
        try
        {
            // The linked source cancels on the caller's token or after 5 seconds, whichever comes
            // first, and covers every request in the block.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(5000);
            var state = await ReadState(timeout.Token);
            await AcceptState(state, save);
            return state;
        }
        finally
        {
            _changes.Release();
        }
    }

    public async Task<VeloRuntimeState> SetModeAsync(ERuleMode mode, CancellationToken token = default)
    {
        var modeName = ModeName(mode);
        await _changes.WaitAsync(token);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(5000);
            await _ctl.RequestAsync("mode.set", new JsonObject { ["mode"] = modeName }, timeout.Token);
            var state = await ReadState(timeout.Token);
            // On a mismatch the real state is still accepted and saved, so Config matches the core
            // before the exception is raised.
            if (state.Mode != mode)
            {
                await AcceptState(state, true);
                throw new IOException($"Velo did not switch to {modeName}; actual mode: {ModeName(state.Mode)}");
            }
            await AcceptState(state, true);
            return state;
        }
        finally
        {
            _changes.Release();
        }
    }

    public async Task<VeloRuntimeState> SetTunAsync(bool enabled, CancellationToken token = default)
    {
        await _changes.WaitAsync(token);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // TUN gets 20 seconds, longer than the other calls, and the limit covers the status
            // read before and after the switch.
            timeout.CancelAfter(20000);
            var current = await ReadState(timeout.Token);
            // Checked before sending tun.enable, so an unsupported core is never asked to switch.
            if (!current.TunAvailable)
            {
                throw new IOException("This Velo core does not support TUN.");
            }
            var result = await _ctl.RequestAsync("tun.enable", new JsonObject { ["enable"] = enabled }, timeout.Token);
            var state = await ReadState(timeout.Token);
            // The reply and a fresh status read must both agree. A reply without an enable field
            // yields null, which never equals the requested bool and counts as a failure.
            if (result["enable"]?.GetValue<bool>() != enabled || state.TunEnabled != enabled)
            {
                await AcceptState(state, true);
                throw new IOException("Velo TUN state did not change as requested.");
            }
            await AcceptState(state, true);
            return state;
        }
        finally
        {
            _changes.Release();
        }
    }

    public async Task SelectProxyAsync(string group, string member, CancellationToken token = default)
    {
        await _changes.WaitAsync(token);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(5000);
            await _ctl.RequestAsync("proxies.select", new JsonObject
            {
                ["group"] = group,
                ["member"] = member
            }, timeout.Token);
            // Confirms the switch by listing groups. If the group is missing, now is null and the
            // call throws even when the select request succeeded.
            var proxies = await _ctl.RequestAsync("proxies.list", null, timeout.Token);
            var groups = proxies["groups"] as JsonArray ?? [];
            var now = groups.FirstOrDefault(g => g?["name"]?.GetValue<string>() == group)?["now"]?.GetValue<string>();
            if (now != member)
            {
                throw new IOException("Velo proxy selection was not applied.");
            }
        }
        finally
        {
            _changes.Release();
        }
    }

    public async Task<JsonObject> ReloadAsync(string path, CancellationToken token = default)
    {
        await _changes.WaitAsync(token);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(10000);
            var text = await File.ReadAllTextAsync(path, timeout.Token);
            // Merges the current overlay into the file text read from path and reloads it while
            // still holding the lock.
            return await ReloadTextLockedAsync(VeloConfigOverlay.Apply(text, _overlay), timeout.Token);
        }
        finally
        {
            _changes.Release();
        }
    }

    /// <summary>
    /// Update one proxy provider and ask the core to reload it;
    /// true when the core reports that it reloaded.
    /// </summary>
    public async Task<bool> UpdateProviderAsync(string name, CancellationToken token = default)
    {
        await _changes.WaitAsync(token);
        try
        {
            // Fixed to the proxies kind with a 15-second limit shared by the request and the wait
            // for the completion event.
            return await RunProviderUpdateAsync("proxies", name, TimeSpan.FromSeconds(15), token);
        }
        finally
        {
            _changes.Release();
        }
    }

    /// <summary>
    /// Caller must hold _changes. The handler is attached before the request is sent, so a
    /// provider.updated event that arrives before RequestAsync returns is still caught.
    /// </summary>
    async Task<bool> RunProviderUpdateAsync(string kind, string name, TimeSpan limit, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(limit);
        // Continuations run asynchronously, so the awaiting code never runs on the thread that
        // raises EventReceived inside TrySetResult.
        var done = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEvent(string evt, JsonObject data)
        {
            if (evt == "provider.updated"
                && data["name"]?.GetValue<string>() == name
                && (data["kind"]?.GetValue<string>() ?? kind) == kind)
            {
                // TrySetResult keeps the first matching event and ignores any later duplicates.
                done.TrySetResult(data);
            }
        }

        _ctl.EventReceived += OnEvent;
        try
        {
            var request = new JsonObject { ["kind"] = kind, ["name"] = name };
            if (kind == "proxies")
            {
                // The reload flag is sent only for proxy providers.
                request["reload"] = true;
            }

            await _ctl.RequestAsync("providers.update", request, timeout.Token);
            // If no matching event arrives before the timeout, WaitAsync throws and the finally
            // block still detaches the handler.
            var data = await done.Task.WaitAsync(timeout.Token);
            if (data["ok"]?.GetValue<bool>() != true)
            {
                throw new IOException($"Velo could not update {kind} provider '{name}'.");
            }

            // A successful update without a reloaded field reports false.
            return data["reloaded"]?.GetValue<bool>() ?? false;
        }
        finally
        {
            _ctl.EventReceived -= OnEvent;
        }
    }

    /// <summary>
    /// Takes no lock and changes nothing: it merges the overlay into the main file text and returns
    /// the core's validation reply unchanged.
    /// </summary>
    public async Task<JsonObject> ValidateOverlayAsync(VeloConfigOverlay overlay, CancellationToken token = default)
    {
        var path = _mainConfigPath ?? throw new InvalidOperationException("The main Velo configuration path is unknown.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(10000);
        var text = VeloConfigOverlay.Apply(await File.ReadAllTextAsync(path, timeout.Token), overlay);
        return await _ctl.RequestAsync("config.validate", new JsonObject { ["text"] = text }, timeout.Token);
    }

    public async Task<JsonObject> SetOverlayAsync(VeloConfigOverlay overlay, CancellationToken token = default)
    {
        var path = _mainConfigPath ?? throw new InvalidOperationException("The main Velo configuration path is unknown.");
        await _changes.WaitAsync(token);
        // Captured after the lock is held, so no other call can replace _overlay between this read
        // and the writes below.
        var previous = _overlay;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(15000);
            var text = await File.ReadAllTextAsync(path, timeout.Token);
            var result = await ReloadTextLockedAsync(VeloConfigOverlay.Apply(text, overlay), timeout.Token);
            // The new overlay is stored only after the reload has returned successfully.
            Volatile.Write(ref _overlay, overlay);
            return result;
        }
        catch
        {
            // On any failure the stored overlay is set back to the one captured before the reload,
            // and the exception is rethrown.
            Volatile.Write(ref _overlay, previous);
            throw;
        }
        finally
        {
            _changes.Release();
        }
    }

    /// <summary>
    /// Caller must hold _changes. The text goes through optional TUN rewriting, validation with a
    /// rule count, a snapshot write and then config.reload.
    /// </summary>
    async Task<JsonObject> ReloadTextLockedAsync(string text, CancellationToken token)
    {
        // section tracks the last trimmed header line. For example, with startup true, "[Tun]"
        // followed by "enable=false" becomes "enable = true", while enable lines in other sections
        // stay as they are.
        if (_startupTunEnabled is { } startup)
        {
            var section = string.Empty;
            text = string.Join('\n', text.Split('\n').Select(line =>
            {
                var value = line.Trim();
                if (value.StartsWith('[')) section = value;
                return section == "[Tun]" && Regex.IsMatch(value, @"^enable\s*=")
                    ? "enable = " + (startup ? "true" : "false")
                    : line;
            }));
        }

        string? snapshot = null;
        try
        {
            var validation = await _ctl.RequestAsync("config.validate", new JsonObject { ["text"] = text }, token);
            // every rule must be counted, or the core would serve a shorter one than requested
            var expectedRules = 0;
            // Example: a [Rule] section with three rule lines, a blank line and "# note" gives
            // expectedRules = 3, and the core must report rules equal to 3.
            var inRuleSection = false;
            foreach (var value in text.Split('\n').Select(line => line.Trim()))
            {
                if (value.StartsWith('[')) inRuleSection = value == "[Rule]";
                else if (inRuleSection && value.Length > 0 && !value.StartsWith('#') && !value.StartsWith(';')) expectedRules++;
            }
            // Fails when ok is not true or the rule count differs, including when either field is
            // missing.
            if (validation["ok"]?.GetValue<bool>() != true || validation["rules"]?.GetValue<int>() != expectedRules)
            {
                throw new IOException("Velo rejected configuration or dropped routing rules: " + validation["errors"]?.ToJsonString());
            }
            // keep the snapshot inside the configuration tree and pass only its name
            var name = "reload-" + Guid.NewGuid().ToString("N") + ".conf";
            snapshot = Path.Combine(_workingDirectory, name);
            await File.WriteAllTextAsync(snapshot, text, token);
            var result = await _ctl.RequestAsync("config.reload", new JsonObject { ["path"] = name }, token);
            // If the core lists anything that needs a restart, the state is not re-read. Otherwise
            // the new state is accepted without persisting.
            if (result["needRestart"] is not JsonArray restart || restart.Count == 0)
            {
                var state = await ReadState(token);
                await AcceptState(state, false);
            }
            return result;
        }
        finally
        {
            // The snapshot is deleted whether the reload succeeded or not, and a failed delete is
            // ignored so it cannot hide the reload's own result or exception.
            if (snapshot is not null)
            {
                try { File.Delete(snapshot); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

}

/// <summary>
/// Builds and checks the split-DNS settings: a domestic server group, a foreign group sent through
/// the proxy, and rules choosing between them.
/// </summary>
public static class VeloSplitDns
{
    public const string DomesticGroup = "domestic";
    public const string ForeignGroup = "foreign";
    public const string DefaultDomesticServers = "223.5.5.5, 119.29.29.29";
    public const string DefaultForeignServers = "https://dns.google/dns-query, https://1.1.1.1/dns-query";

    public static (string Domestic, string Foreign) Normalize(string? domestic, string? foreign)
    {
        var d = Split(domestic.NullIfEmpty() ?? DefaultDomesticServers);
        if (d.Length == 0 || d.Any(s => !IsDomestic(s)))
        {
            throw new FormatException("国内 DNS 格式不正确：可填 IP、udp://IP、tcp://IP（均可带端口）或 HTTPS DoH 地址，多项用逗号分隔。");
        }
        var f = Split(foreign.NullIfEmpty() ?? DefaultForeignServers);
        if (f.Length == 0 || f.Any(s => !IsDoh(s) && !IsTcp(s)))
        {
            throw new FormatException("国外 DNS 只能填 HTTPS DoH 地址或 tcp://IP（经代理发出），多项用逗号分隔。");
        }
        return (string.Join(", ", d), string.Join(", ", f));
    }

    /// <summary>Generated Velo [DNS Server] and [DNS Rule] sections.</summary>
    public static List<string> ConfigSections(VeloDNSItem? item, IEnumerable<string> rules, string proxyTag)
    {
        // Returns no sections when the item is null or split DNS is not enabled.
        if (item?.SplitDnsEnabled != true)
        {
            return [];
        }

        var (domestic, foreign) = Normalize(item.DomesticServers, item.ForeignServers);
        var lines = new List<string>
        {
            "[DNS Server]",
            "domestic = " + domestic,
            $"{ForeignGroup} = {foreign}, via={proxyTag}",
            "",
            "[DNS Rule]"
        };
        // Custom rules are written ahead of the generated rules, and a malformed custom line
        // throws before any section is returned.
        lines.AddRange(NormalizeCustomRules(item.SplitDnsCustomRules));
        lines.AddRange(AutoRules(rules));
        return lines;
    }

    /// <summary>[DNS Rule] lines: the cn suffix and every direct rule set other than LAN
    /// resolve on the domestic group; everything else falls back to foreign.</summary>
    public static List<string> AutoRules(IEnumerable<string> rules)
    {
        // When SplitRule yields at least three parts, a "RULE-SET,X,DIRECT" entry with X other
        // than LAN adds "RULE-SET,X,domestic". The FINAL line is always appended last.
        var lines = new List<string> { "DOMAIN-SUFFIX,cn,domestic" };
        foreach (var rule in rules)
        {
            var p = ServiceLib.Services.CoreConfig.VeloRoutingConfig.SplitRule(rule);
            if (p.Length >= 3 && p[0] == "RULE-SET" && p[2] == "DIRECT" && p[1] != "LAN")
            {
                lines.Add("RULE-SET," + p[1] + ",domestic");
            }
        }
        lines.Add("FINAL,foreign");
        return lines;
    }

    /// <summary>
    /// Uses the configured routing rules, or DefaultRules when NullIfEmpty yields null, trimmed
    /// line by line with blanks and # or ; comments dropped.
    /// </summary>
    public static List<string> AutoRules(Config config)
        => AutoRules(((config.CoreBasicItem.VeloRoutingRules.NullIfEmpty() ?? ServiceLib.Services.CoreConfig.VeloRoutingConfig.DefaultRules)
            .Split('\n').Select(l => l.Trim())).Where(l => l.Length > 0 && !l.StartsWith('#') && !l.StartsWith(';')));

    /// <summary>Custom rules must be DOMAIN / DOMAIN-SUFFIX / DOMAIN-KEYWORD,value,group;
    /// anything else is refused.</summary>
    public static List<string> NormalizeCustomRules(string? text)
    {
        var rules = new List<string>();
        foreach (var raw in (text ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith(';'))
            {
                continue;
            }
            var parts = line.Split(',', StringSplitOptions.TrimEntries);
            if (parts.Length != 3 || parts[0].ToUpperInvariant() is not ("DOMAIN" or "DOMAIN-SUFFIX" or "DOMAIN-KEYWORD")
                || parts[1].Length == 0 || !Clean(parts[1]) || parts[1].Contains(' ')
                || parts[2] is not (DomesticGroup or ForeignGroup))
            {
                throw new FormatException("DNS 规则格式不正确：" + line + "\n每行写「类型,域名,组」，类型为 DOMAIN / DOMAIN-SUFFIX / DOMAIN-KEYWORD，组为 domestic 或 foreign。");
            }
            rules.Add($"{parts[0].ToUpperInvariant()},{parts[1]},{parts[2]}");
        }
        return rules;
    }

    static string[] Split(string value) => value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    /// <summary>
    /// Rejects characters that could end a config line, start a comment or add another key.
    /// </summary>
    static bool Clean(string value) => value.IndexOfAny(['\r', '\n', '\0', '#', ';', '"', '=']) < 0;
    static bool IsIp(string value) => Clean(value) && (IPAddress.TryParse(value, out _) || IPEndPoint.TryParse(value, out var endpoint) && endpoint.Port is > 0 and <= 65535);
    static bool IsTcp(string value) => value.StartsWith("tcp://", StringComparison.Ordinal) && IsIp(value["tcp://".Length..]);
    static bool IsDomestic(string value) => IsIp(value) || IsTcp(value) || IsDoh(value)
        || value.StartsWith("udp://", StringComparison.Ordinal) && IsIp(value["udp://".Length..]);

    /// <summary>
    /// Requires an absolute https URI with a non-empty host and no user info.
    /// </summary>
    static bool IsDoh(string value) => Clean(value) && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == "https" && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
}
