/*
 * Derives a stable device key. Compute reads a raw machine identifier through ReadMachineGuid and
 * passes it to HashHwid, so only a salted SHA-256 digest leaves the class. If there is no system
 * identifier, a random key is made once and saved in the config folder for later runs to reuse.
 * Hwid caches the result on first access, and SubscriptionHeaders sends it with OS details.
 */
using System.Security.Cryptography;
using Microsoft.Win32;
using ServiceLib.Common;

namespace ServiceLib.Yak;

/// <summary>
/// Стабильный 32-hex ключ устройства.
/// Windows: MachineGuid; Linux: machine-id (fallback — файл в конфиг-папке с хэшем случайного id).
/// Наружу уходит только SHA-256 дайджест с солью.
/// </summary>
public static class YakIdentity
{
    /// <summary>
    /// Prefixed to every raw identifier before hashing, so the digest differs from an unsalted hash
    /// of the same id.
    /// </summary>
    private const string Salt = "evvono-hwid-v1:";
    /// <summary>
    /// Stays null until Hwid is first read. Later reads reuse it and skip the registry and files.
    /// </summary>
    private static string? _hwid;

    /// <summary>Стабильный 32-hex дайджест устройства.</summary>
    public static string Hwid => _hwid ??= Compute();

    /// <summary>Платформа устройства (windows/linux/macos).</summary>
    public static string Platform =>
        OperatingSystem.IsLinux() ? "linux"
        : OperatingSystem.IsMacOS() ? "macos" : "windows";

    /// <summary>Человекочитаемое имя ОС для заголовков.</summary>
    private static string OsName =>
        OperatingSystem.IsLinux() ? "Linux"
        : OperatingSystem.IsMacOS() ? "macOS" : "Windows";

    /// <summary>Заголовки устройства для запроса подписки.</summary>
    public static Dictionary<string, string> SubscriptionHeaders() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["x-hwid"] = Hwid,
            ["x-device-os"] = OsName,
            ["x-ver-os"] = Environment.OSVersion.Version.ToString(),
            ["x-device-model"] = $"{OsName} PC",
        };

    public static string HashHwid(string raw)
    {
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Salt + raw));
        // The 32-byte digest gives 64 hex characters. Keeping the first 32 produces the format the
        // saved-key check below expects.
        return Convert.ToHexString(bytes).ToLowerInvariant()[..32];
    }

    private static string Compute()
    {
        var raw = ReadMachineGuid();
        if (raw.IsNotEmpty())
        {
            return HashHwid(raw);
        }

        // Нет системного идентификатора — локальный fallback.
        var path = Utils.GetConfigPath("yak_hwid.txt");
        try
        {
            if (File.Exists(path))
            {
                var saved = File.ReadAllText(path).Trim();
                // A saved value is reused only if it has HashHwid's shape. Anything else is
                // replaced by a new key.
                if (System.Text.RegularExpressions.Regex.IsMatch(saved, "^[0-9a-f]{32}$"))
                {
                    return saved;
                }
            }

            var fresh = HashHwid(Guid.NewGuid().ToString());
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch
        {
            // Used when the config file cannot be read or written. This key is not saved.
            return HashHwid(Environment.MachineName + Environment.UserName);
        }
    }

    // Чистое чтение: ничего не пишет в реестр.
    private static string? ReadMachineGuid()
    {
        if (OperatingSystem.IsLinux())
        {
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    var id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
                    // Empty or shorter content counts as absent, and the next file is tried.
                    if (id.Length >= 16)
                    {
                        return id;
                    }
                }
                catch
                {
                    // пробуем следующий файл/fallback
                }
            }
            return null;
        }

        // macOS and other systems return null, which sends Compute to the saved-file path.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
