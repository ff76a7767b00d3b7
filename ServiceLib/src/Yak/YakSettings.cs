using ServiceLib.Common;
using System.Net.Http;
using System.Text.Json;

namespace ServiceLib.Yak;

/// <summary>Persisted Yak state: <c>yak.json</c> in the config folder.</summary>
public sealed class YakSettings
{
    /// <summary>
    /// The file is read once on first access, and every caller shares this one instance, so Save
    /// writes whatever any caller has set on it.
    /// </summary>
    private static readonly Lazy<YakSettings> _instance = new(Load);
    public static YakSettings Instance => _instance.Value;

    /// <summary>Local listening port.</summary>
    public const int LocalPort = 22808;

    public const string WindowsVersion = "1.0.29";
    public const string LinuxVersion = "1.0.12";
    public static string AppVersion => OperatingSystem.IsLinux() ? LinuxVersion : WindowsVersion;

    /// <summary>The created invoice, remembered for a limited time (see <see cref="Pending"/>).</summary>
    public string? PendingPaymentId { get; set; }
    public long PendingAt { get; set; }                  // unix ms at SetPending - TTL anchor

    /// <summary>The plan the pending payment is for; empty when none was given.</summary>
    public string? PendingSub { get; set; }

    public bool PortMigrated { get; set; }

    // ── auth ──
    public string? AccessToken { get; set; }
    public long AccessExp { get; set; }
    public string? RefreshToken { get; set; }

    // ── companion linking ──
    /// <summary>Random per-device key, created on first use by <see cref="EnsureDeviceKey"/>.</summary>
    public string? DeviceKey { get; set; }
    public string EnsureDeviceKey()
    {
        // This also covers a null key, and a stored key shorter than 32 characters is replaced,
        // not kept.
        if (DeviceKey is not { Length: >= 32 })
        {
            // 32 random bytes give 64 lowercase hex characters. The new key is saved at once so it
            // survives a restart.
            DeviceKey = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Save();
        }
        return DeviceKey;
    }

    public long? InboxSince { get; set; }

    /// <summary>The expiry value the user was last reminded about.</summary>
    public string? Reminded { get; set; }

    public bool AdvancedMode { get; set; }

    /// <summary>Connection start time, unix ms.</summary>
    public long ConnectedSince { get; set; }

    private static string FilePath => Utils.GetConfigPath("yak.json");

    private static YakSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file that deserializes to null gives defaults. A read or parse error is logged
                // and also gives defaults.
                return JsonSerializer.Deserialize<YakSettings>(File.ReadAllText(FilePath)) ?? new();
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("YakSettings load", ex);
        }
        return new();
    }

    public void Save()
    {
        // A failed write is only logged, and the in-memory values stay as set.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
        catch (Exception ex) { Logging.SaveLog("YakSettings save", ex); }
    }

    public void SetPending(string paymentId, string? sub)
    {
        PendingPaymentId = paymentId;
        // A null plan is stored as "", which PendingCaller turns back into null.
        PendingAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); PendingSub = sub ?? ""; Save();
    }

    /// <summary>The pending id while it's still fresh; an expired one is cleared (returns null).</summary>
    public string? Pending()
    {
        if (PendingPaymentId.IsNullOrEmpty()) { return null; }
        // The TTL is 3 * 3600 * 1000 = 10,800,000 ms (3 hours). Reading an expired id also clears
        // it and saves the file.
        if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - PendingAt > PendingTtlMs) { ClearPending(); return null; }
        return PendingPaymentId;
    }
    public void ClearPending() { PendingPaymentId = null; PendingSub = null; PendingAt = 0; Save(); }

    /// <summary>Caller for the pending payment: its plan and this device's hardware id.</summary>
    public YakPay.Caller PendingCaller() => new(PendingSub.IsNullOrEmpty() ? null : PendingSub, YakIdentity.Hwid);

    /// <summary>Pending payments older than this are dropped.</summary>
    private const long PendingTtlMs = 3L * 3600 * 1000;
}
