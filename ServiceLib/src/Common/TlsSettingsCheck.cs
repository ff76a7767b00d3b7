using ServiceLib.Aether;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Models.Entities;

namespace ServiceLib.Common;

public static class TlsSettingsCheck
{
    // The utls fingerprint Xray requires before it honours a custom TLS cipher list.
    public const string UnsafeFingerprint = "unsafe";

    private const string Http1 = "http/1.1";

    // The TLS profiles of the protocols whose settings text the import and validation paths share.
    public static bool AppliesTo(ProfileItem profile)
        => (profile.ConfigType.Equals(EConfigType.VMess)
            || profile.ConfigType.Equals(EConfigType.Shadowsocks)
            || profile.ConfigType.Equals(EConfigType.SOCKS)
            || profile.ConfigType.Equals(EConfigType.VLESS)
            || profile.ConfigType.Equals(EConfigType.Trojan)
            || profile.ConfigType.Equals(EConfigType.HTTP))
           && profile.StreamSecurity == Global.StreamSecurity;

    // The TLS text a profile can send that its core cannot accept.
    public static ETlsSettingsError? Validate(ProfileItem profile, string defaultFingerprint, ECoreType core)
    {
        if (!AppliesTo(profile))
        {
            return null;
        }

        // The cipher check runs first, so a profile failing both checks reports only the cipher
        // error.
        if (CipherSuitesNeedUnsafe(profile, defaultFingerprint, core))
        {
            return ETlsSettingsError.CipherSuitesNeedUnsafe;
        }

        if (IsUpgrade(profile) && !IsHttp1OrNone(profile))
        {
            return ETlsSettingsError.WebsocketAlpnNotHttp1;
        }

        return null;
    }

    // A custom cipher list needs the unsafe fingerprint on Xray.
    public static bool CipherSuitesNeedUnsafe(ProfileItem profile, string defaultFingerprint, ECoreType core)
        => core == ECoreType.Xray
           && AppliesTo(profile)
           && !profile.CipherSuites.IsBlank()
           && (string.IsNullOrEmpty(profile.Fingerprint) ? defaultFingerprint : profile.Fingerprint)?.ToLowerInvariant()
               != UnsafeFingerprint;

    // Xray rejects a WebSocket or HTTPUpgrade stream whose ALPN is anything but HTTP/1.1 (or
    // unset). A profile holding any other value is fixed on import.
    public static void FixImportedAlpn(ProfileItem profile)
    {
        // Only TLS profiles of the listed protocols on ws or httpupgrade are touched; any other
        // ALPN list, even one that includes http/1.1, is replaced by http/1.1 alone.
        if (AppliesTo(profile) && IsUpgrade(profile) && !IsHttp1OrNone(profile))
        {
            profile.Alpn = Http1;
        }
    }

    private static bool IsUpgrade(ProfileItem profile)
        => profile.GetNetwork() is nameof(ETransport.ws) or nameof(ETransport.httpupgrade);

    /// <summary>
    /// No ALPN list or an empty one counts as acceptable; otherwise the list must be exactly
    /// ["http/1.1"], compared case-sensitively.
    /// </summary>
    private static bool IsHttp1OrNone(ProfileItem profile) =>
        profile.GetAlpn() is not { Count: > 0 } list ||
        (list.Count == 1 && list[0] == Http1);
}
