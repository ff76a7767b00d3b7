/*
 * One SQLite row, keyed by IndexId, holds a server's share-link fields. Settings specific to a
 * protocol or transport are stored as JSON text in ProtoExtra and TransportExtra, and the Get/Set
 * pairs deserialize and serialize that text on each call. The other helpers turn raw string fields
 * into typed values, and IsValid decides whether the row is complete enough to save.
 */
using System.Text.Json.Serialization;
using SQLite;

namespace ServiceLib.Models.Entities;

/// <summary>
/// One server (node) of the store: the share-link fields plus the JSON extras of its protocol
/// and transport.
/// </summary>
[Serializable]
public partial class ProfileItem
{
    /// <summary>
    /// ProfileExItem uses the same IndexId as its key for the run-time extras of this server.
    /// </summary>
    [PrimaryKey]
    public string IndexId { get; set; } = string.Empty;

    public EConfigType ConfigType { get; set; } = EConfigType.VMess;
    public int ConfigVersion { get; set; } = 4;
    public ECoreType? CoreType { get; set; }
    public string Remarks { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Network { get; set; } = string.Empty;
    public string RequestHost { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string StreamSecurity { get; set; } = string.Empty;
    /// <summary>
    /// Stored as text; GetAllowInsecure treats only true (any case) as on, so 1 or yes mean off.
    /// </summary>
    public string AllowInsecure { get; set; } = string.Empty;
    public string Sni { get; set; } = string.Empty;
    public string Alpn { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
    public string ShortId { get; set; } = string.Empty;
    public string SpiderX { get; set; } = string.Empty;
    public string Mldsa65Verify { get; set; } = string.Empty;
    public string? CertSha { get; set; }
    public string? EchConfigList { get; set; }
    public string Cert { get; set; } = string.Empty;
    public string VerifyPeerCertByName { get; set; } = string.Empty;
    public string CipherSuites { get; set; } = string.Empty;
    public string Finalmask { get; set; } = string.Empty;
    public bool? MuxEnabled { get; set; }
    public string DialMode { get; set; } = string.Empty;
    public string TargetStrategy { get; set; } = string.Empty;
    public string ProtoExtra { get; set; } = string.Empty;
    public string TransportExtra { get; set; } = string.Empty;
    public string? Subid { get; set; } = string.Empty;
    public bool IsSub { get; set; } = true;
    public int? PreSocksPort { get; set; }
    public bool DisplayLog { get; set; } = true;
    public string? GardarexRules { get; set; }
    public bool GardarexFromSub { get; set; }

    /// <summary>
    /// Each call builds a new object, so edits to it are lost unless passed back through
    /// SetProtocolExtra; if deserialization yields null, a default ProtocolExtraItem is returned.
    /// </summary>
    public ProtocolExtraItem GetProtocolExtra()
        => JsonUtils.Deserialize<ProtocolExtraItem>(ProtoExtra) ?? new ProtocolExtraItem();

    public void SetProtocolExtra(ProtocolExtraItem extra)
        => ProtoExtra = JsonUtils.Serialize(extra, false);

    /// <summary>
    /// Works like GetProtocolExtra: a new object on each call, kept only after SetTransportExtra.
    /// </summary>
    public TransportExtraItem GetTransportExtra()
        => JsonUtils.Deserialize<TransportExtraItem>(TransportExtra) ?? new TransportExtraItem();

    public void SetTransportExtra(TransportExtraItem extra)
        => TransportExtra = JsonUtils.Serialize(extra, false);

    /// <summary>
    /// An empty Network counts as raw; otherwise the value is trimmed, so " ws " gives ws.
    /// </summary>
    public string GetNetwork()
        => Network.IsNullOrEmpty() ? nameof(ETransport.raw) : Network.TrimEx();

    public bool GetAllowInsecure()
        => AllowInsecure.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whatever String2List makes of the stored text, which may be null.
    /// </summary>
    public List<string>? GetAlpn()
        => Alpn.String2List();

    /// <summary>
    /// Complete enough to save: a group only needs remarks, a custom config its file, every
    /// other type an address and a port in range.
    /// </summary>
    public bool IsValid()
    {
        // A group needs neither address nor port.
        if (ConfigType.IsGroupType())
        {
            return true;
        }
        if (ConfigType == EConfigType.Custom)
        {
            // For a custom config the address is checked, and the port is not.
            return Address.IsNotEmpty();
        }
        // Other types need an address and a port from 1 to 65535: 443 passes, while 0 and 70000
        // fail.
        return Address.IsNotEmpty() && Port is > 0 and <= 65535;
    }
}
