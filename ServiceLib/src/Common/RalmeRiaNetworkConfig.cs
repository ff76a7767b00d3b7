/*
 * Checks the account API payload and turns each listed server into a VLESS profile tied to the
 * account subscription. Parse checks the revision, then the server list, then each server. It
 * calls ValidateTransport only after all profiles are built, so any rejection throws and no
 * partial list is returned.
 */
using System.IO;
using System.Text.Json;
using ServiceLib.Enums;
using ServiceLib.Handler.Fmt;
using ServiceLib.Models;

namespace ServiceLib.Common;

// Centralizes the server allowlist, revision invariant, and transport validation used by the client.
public static class RalmeRiaNetworkConfig
{
    public static long Revision(JsonElement payload)
        => payload.GetProperty("network_config").GetProperty("revision").GetInt64();

    public static List<ProfileItem> Parse(JsonElement payload, long minimumRevision)
    {
        var revision = Revision(payload);
        // A revision equal to minimumRevision is accepted, so the same configuration can be
        // applied again; only older revisions are rejected.
        if (revision < 0 || revision < minimumRevision)
            throw new InvalidDataException("Stale network configuration");
        var servers = payload.GetProperty("servers");
        if (servers.ValueKind != JsonValueKind.Array || servers.GetArrayLength() > 512)
            throw new InvalidDataException("Invalid managed server list");
        // An empty server list is valid only for an expired account response.
        if (servers.GetArrayLength() == 0
            && (!payload.TryGetProperty("status", out var status) || status.GetString() != "expired"))
            throw new InvalidDataException("Empty account response without explicit access expiry");

        var profiles = new List<ProfileItem>();
        var ids = new HashSet<int>();
        foreach (var server in servers.EnumerateArray())
        {
            var id = server.GetProperty("id").GetInt32();
            var uri = server.GetProperty("config").GetString() ?? "";
            if (id <= 0 || !ids.Add(id) || uri.Length > 8192 || !uri.StartsWith("vless://", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid managed profile");
            var profile = FmtHandler.ResolveConfig(uri, out _);
            if (profile is not { ConfigType: EConfigType.VLESS, Port: >= 1 and <= 65535 } || string.IsNullOrWhiteSpace(profile.Address))
                throw new InvalidDataException("Unsupported managed profile");
            // Deriving IndexId from the server id gives each server's profile the same identity on
            // every refresh.
            profile.IndexId = $"ralmeria-managed-{id}";
            profile.Subid = "brametia-account";
            profile.IsSub = true;
            profile.ConfigVersion = 4;
            profile.AllowInsecure = "false";
            profiles.Add(profile);
        }

        // The transport property must exist even when its value is null, since GetProperty throws
        // if it is missing.
        ValidateTransport(payload.GetProperty("transport"));
        return profiles;
    }

    public static void ValidateTransport(JsonElement transport)
    {
        // A JSON null transport returns without any further checks.
        if (transport.ValueKind == JsonValueKind.Null)
            return;
        if (transport.GetProperty("expires_at_ms").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            throw new InvalidDataException("Expired proxy settings");
        var proxies = transport.GetProperty("proxies");
        // The pool must hold 1 to 32 entries, each with an address, a port from 1 to 65535, and a
        // non-empty username and password.
        if (proxies.ValueKind != JsonValueKind.Array || proxies.GetArrayLength() is < 1 or > 32)
            throw new InvalidDataException("Invalid proxy pool");
        foreach (var proxy in proxies.EnumerateArray())
        {
            var address = proxy.GetProperty("address").GetString();
            if (string.IsNullOrWhiteSpace(address)
                || proxy.GetProperty("port").GetInt32() is < 1 or > 65535
                || string.IsNullOrEmpty(proxy.GetProperty("username").GetString())
                || string.IsNullOrEmpty(proxy.GetProperty("password").GetString()))
                throw new InvalidDataException("Invalid proxy endpoint");
        }
    }
}
