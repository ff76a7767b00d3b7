// The contracts between the Gardarex services and the window that hosts them, and the small
// value types the control and connection code passes around.
using System.Text.Json.Nodes;

namespace ServiceLib;

/// <summary>What the control handler may ask of the app (implemented by <see cref="GardarexControlApp"/>).</summary>
public interface IV2pnControlApp
{
    EV2pnControlLevel Level { get; }
    Task<JsonObject> StatusAsync();
    Task<JsonArray> ServersAsync(string? country);
    Task<JsonArray> SubsAsync();
    Task<string> DiagnosticsAsync();
    Task<bool> CheckAsync();
    Task ShowWindowAsync();
    Task<GardarexControlResult> ConnectAsync(GardarexControlText t);
    Task<GardarexControlResult> DisconnectAsync(bool confirmed, GardarexControlText t);
    Task<GardarexControlResult> UseAsync(string? server, bool fastest, string? country, GardarexControlText t);
    Task<GardarexControlResult> SetModeAsync(bool tun, GardarexControlText t);
    Task<GardarexControlResult> SetRouteAsync(EV2pnPreset preset, GardarexControlText t);
    Task<GardarexControlState> CaptureAsync();
    Task RestoreAsync(GardarexControlState state);
    void Announce(EV2pnControlNotice notice, string source, string? detail);
}

/// <summary>The window's side of the control app: everything runs through <see cref="InvokeAsync{T}"/> on the UI thread.</summary>
public interface IV2pnControlUi
{
    Task<T> InvokeAsync<T>(Func<Task<T>> work);
    GardarexConnectionSnapshot Snapshot();
    string CountryOf(ProfileItem profile);
    Task<string?> FastestAsync(List<string> ids);
    Task SelectServerAsync(string id);
    Task<bool> SelectPresetAsync(EV2pnPreset preset);
    Task ActivateRouteAsync(string routingId);
    /// <param name="fromConnect">true when a connect asked, false when a mode change did</param>
    void AskForTunRights(bool fromConnect);
    void ShowWindow();
    void Announce(EV2pnControlNotice notice, string source, string? detail);
}

/// <summary>The two switches a connection is made of (the status bar holds them).</summary>
public interface IV2pnConnectionState
{
    bool EnableTun { get; set; }

    /// <summary>An <see cref="ESysProxyType"/> as int.</summary>
    int SystemProxySelected { get; set; }
}

public interface IV2pnConnectionUi
{
    void NoServerChosen();
    Task<bool> EnsureTunAllowedAsync(bool synchronous);
    void Disconnecting();
}

/// <summary>A start error the core reported: a short code and the line it came from.</summary>
public sealed record GardarexCoreError(string? Code, string? Line)
{
    /// <summary>The reason behind a failure code, in the asker's language; null for a code this build does not know.</summary>
    public static string? Describe(string? code, GardarexControlText t) => code switch
    {
        "port_in_use" => t.T("the local port is taken by another program", "локальный порт занят другой программой"),
        "config_invalid" => t.T("the server's settings are not valid for the core", "настройки сервера не подходят ядру"),
        "core_missing" => t.T("the core program is missing", "нет программы ядра"),
        "no_rights" => t.T("VPN mode needs administrator rights", "для режима VPN нужны права администратора"),
        _ => null,
    };
}

/// <summary>The Kill Switch settings: the whole-machine block and the per-program lock.</summary>
public static class GardarexKillSwitch
{
    public static bool On(Config config) => Item(config).Enabled;

    public static GardarexKillSwitchItem Item(Config config) => config.GardarexKillSwitchItem ??= new();
}

[Serializable]
public class GardarexKillSwitchItem
{
    public bool Enabled { get; set; }
    public bool AppsEnabled { get; set; }
    public List<string>? Apps { get; set; }
}

[Serializable]
public class GardarexBypassItem
{
    public bool Enabled { get; set; }
    public bool CalmTests { get; set; }
    public bool AutoTune { get; set; }
    public bool DirectFragment { get; set; }
    public bool PerNetwork { get; set; }
    public List<GardarexBypassLearned>? Learned { get; set; }
}

[Serializable]
public class GardarexBypassLearned
{
    public string ServerId { get; set; } = string.Empty;
    public string Network { get; set; } = string.Empty;
    public string Variant { get; set; } = string.Empty;

    /// <summary>Unix seconds.</summary>
    public long At { get; set; }
}

/// <summary>A short stable name of the network this machine is on: its default gateway and DNS suffix.</summary>
public static class GardarexNetworkId
{
    public static string? Current
    {
        get
        {
            try
            {
                var parts = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(a => (a, p: a.GetIPProperties()))
                    .Where(x => x.p.GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any)))
                    .Select(x => $"{x.p.DnsSuffix}|{string.Join(",", x.p.GatewayAddresses.Select(g => g.Address))}")
                    .Order(StringComparer.Ordinal).ToList();
                return parts.Count == 0 ? null : Utils.GetMd5(string.Join(";", parts))[..12];
            }
            catch
            {
                return null;
            }
        }
    }
}
