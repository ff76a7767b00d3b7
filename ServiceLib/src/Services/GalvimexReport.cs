/*
 * Builds the text of an in-app problem report and keeps the pieces it draws on. Connection errors
 * go into a bounded, lock-guarded process-wide log and are masked as they arrive. A caller copies
 * recent entries into a plain input record, which BuildDiagnostics turns into a labelled block.
 * Compose joins the chosen category title, the masked and capped user text and, when attaching is
 * requested, that block, trimming only the block to fit a length budget. Drafts persist as JSON in
 * the config folder, and the system description used in the block is computed once and cached.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceLib.Common;
using ServiceLib.Resx;

namespace ServiceLib.Services;

/// <summary>
/// In-app problem report: the user picks one of five chips (connect / slow / sites /
/// drops / other), may add text, and can attach a masked diagnostics block.
/// </summary>
public sealed record GalvimexErrorEntry(DateTime AtUtc, string Text);

/// <summary>Process-lifetime error log (the last 20 entries, masked on add).</summary>
public static class GalvimexErrorLog
{
    /// <summary>
    /// Upper bound on retained entries: adding a 21st entry drops the oldest, so the list never
    /// holds more than 20.
    /// </summary>
    public const int Capacity = 20;
    private static readonly object _lock = new();
    /// <summary>
    /// Shared by all threads and guarded by _lock; entries stay in insertion order, so index 0 is
    /// always the oldest.
    /// </summary>
    private static readonly List<GalvimexErrorEntry> _items = new();

    public static void Add(string text, DateTime? atUtc = null)
    {
        // Masking and trimming happen before the lock is taken, so the stored text is already
        // masked and the locked section stays short.
        var e = new GalvimexErrorEntry(atUtc ?? DateTime.UtcNow,
                                       GalvimexDiagnostics.MaskStrict(text).Trim());
        lock (_lock)
        {
            _items.Add(e);
            if (_items.Count > Capacity)
                _items.RemoveAt(0);
        }
    }

    /// <summary>Copy of the last <paramref name="n"/> entries (oldest first).</summary>
    public static List<GalvimexErrorEntry> Last(int n)
    {
        // TakeLast is copied into a new list under the lock, so callers can enumerate the result
        // while other threads keep adding; an n of zero or less yields an empty list.
        lock (_lock)
            return _items.TakeLast(n).ToList();
    }

    public static void Clear()
    {
        lock (_lock)
            _items.Clear();
    }
}

/// <summary>Inputs for the diagnostics block — pure data, no access to live objects.</summary>
public sealed record GalvimexDiagInput(
    string AppVersion,
    string Os,
    string Mode,
    string Server,
    string State,
    string Route,
    string ProtocolPref,
    IReadOnlyList<GalvimexErrorEntry> Errors,
    IReadOnlyList<string>? CheckLines,
    DateTime? CheckAtLocal,
    string? CheckNote);

/// <summary>One selectable preset (connect / slow / sites / drops / other).</summary>
public sealed record GalvimexReportChip(string Id, string Title, bool IsSelected);

/// <summary>Report text builder: user text (masked, ≤1500 chars) plus the masked
/// <see cref="BuildDiagnostics"/> block, appended only when the attach option is on.
/// Pure (no I/O, no device state).</summary>
public static class GalvimexReport
{
    /// <summary>Hard cap for the user text part.</summary>
    public const int MaxUserText = 1500;

    /// <summary>
    /// Only the newest five entries reach the diagnostics block, even though the log itself keeps
    /// twenty.
    /// </summary>
    public const int MaxErrors = 5;

    /// <summary>Chip id → localized title; unknown ids map to "other".</summary>
    public static string ChipTitle(string id, GalvimexLocale loc) => id switch
    {
        "connect" => loc.ChipConnect,
        "slow" => loc.ChipSlow,
        "sites" => loc.ChipSites,
        "drops" => loc.ChipDrops,
        _ => loc.ChipOther,
    };

    /// <summary>Diagnostics block with personal data masked.</summary>
    public static string BuildDiagnostics(GalvimexDiagInput d)
    {
        StringBuilder sb = new();
        sb.AppendLine(DiagHeader);
        sb.AppendLine($"Приложение: {GalvimexDiagnostics.MaskStrict(d.AppVersion)}");
        sb.AppendLine($"Система: {GalvimexDiagnostics.MaskStrict(d.Os)}");
        sb.AppendLine($"Режим: {d.Mode}");
        sb.AppendLine($"Сервер: {GalvimexDiagnostics.MaskStrict(d.Server)}");
        sb.AppendLine($"Состояние: {d.State}");
        sb.AppendLine($"Маршрут: {d.Route}; протокол: {d.ProtocolPref}");

        // With seven entries in the input, the last five are listed, oldest first.
        var errors = d.Errors.TakeLast(MaxErrors).ToList();
        if (errors.Count == 0)
        {
            sb.AppendLine("Ошибки подключения: не было с запуска приложения");
        }
        else
        {
            sb.AppendLine("Последние ошибки подключения:");
            // Timestamps are converted from UTC to local HH:mm, and the entry text is printed as
            // given, without further masking here.
            foreach (var e in errors)
                sb.AppendLine($" - {e.AtUtc.ToLocalTime():HH:mm} {e.Text}");
        }

        // Check results are listed only when there is at least one line, and a null CheckAtLocal
        // then prints empty parentheses. Otherwise CheckNote, or a default phrase, stands in for
        // the results.
        if (d.CheckLines is { Count: > 0 })
        {
            sb.AppendLine($"Проверка подключения ({d.CheckAtLocal:HH:mm}):");
            foreach (var line in d.CheckLines)
                sb.AppendLine($" - {GalvimexDiagnostics.MaskStrict(line)}");
        }
        else
        {
            sb.AppendLine($"Проверка подключения: {d.CheckNote ?? "не запускалась"}");
        }

        // TrimEnd drops the final line break so that Compose controls the separators around the
        // block.
        return sb.ToString().TrimEnd();
    }

    /// <summary>"[Сообщение из приложения TER] {chip}" + user text (masked, ≤1500) +
    /// diagnostics when <paramref name="attach"/> is set. Budget overflow trims only
    /// the diagnostics, by whole lines.</summary>
    public static string Compose(string chipTitle, string userText,
                                  string? diagnostics, bool attach,
                                  int maxLength = 3900)
    {
        // Null text becomes empty. Masking runs before the 1500 cap, so the cap counts masked
        // characters.
        var text = (userText ?? string.Empty).Trim();
        text = GalvimexLogPrivacy.Mask(text) ?? string.Empty;
        if (text.Length > MaxUserText)
            text = text[..MaxUserText];

        // The user text gets its own line only when it is non-empty, so a report with just a chip
        // is a single line.
        var head = "[Сообщение из приложения TER] " + chipTitle +
                   (text.Length > 0 ? "\n" + text : string.Empty);

        // Without attach, or with no diagnostics, the head is returned alone and maxLength is not
        // applied to it.
        if (!attach || diagnostics.IsNullOrEmpty())
            return head;

        var full = head + "\n\n" + diagnostics;
        if (full.Length <= maxLength)
            return full;

        // Trim the diagnostics block only — whole lines, never the user text.
        var room = maxLength - head.Length - 2 - 20; // 20 = "…(обрезано)" headroom
        // The room subtracts the head, the two-newline separator and 20 characters reserved for
        // the twelve-character truncation marker. With maxLength 3900 and a 100-character head,
        // room is 3778, and each kept line costs its length plus one newline. If the head alone
        // fills the budget, room is negative and only the marker follows the head.
        var lines = diagnostics.Split('\n');
        StringBuilder kept = new();
        foreach (var line in lines)
        {
            // The loop stops at the first line that does not fit instead of skipping it, so the
            // kept lines are always a contiguous prefix of the block.
            if (kept.Length + line.Length + 1 > room)
                break;
            kept.Append(line).Append('\n');
        }
        return head + "\n\n" + kept.ToString().TrimEnd() + "\n…(обрезано)";
    }

    /// <summary>Fixed chip order.</summary>
    public static readonly string[] ChipIds =
    {
        "connect", "slow", "sites", "drops", "other",
    };

    private const string DiagHeader = "--- Диагностика (приложена пользователем кнопкой) ---";
}

/// <summary>Locally saved report draft (plain JSON in the config folder, owner-only
/// permissions on Unix).</summary>
public sealed class GalvimexReportDraft
{
    /// <summary>The chip id (GalvimexReport.ChipIds).</summary>
    [JsonPropertyName("chip")]
    public string Chip { get; set; } = "other";

    /// <summary>User-entered text only.</summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Whether diagnostics should be attached; a new draft defaults to on.
    /// </summary>
    [JsonPropertyName("attach")]
    public bool Attach { get; set; } = true;

    [JsonPropertyName("pending")]
    public bool Pending { get; set; }

    [JsonPropertyName("request_id")]
    public string? RequestId { get; set; }

    [JsonPropertyName("request_fingerprint")]
    public string? RequestFingerprint { get; set; }

    private const string FileName = "ter-report-draft.json";

    /// <summary>
    /// Returns null when no draft exists or when reading or parsing fails with these exception
    /// types, so callers treat all of these cases as having no draft. Other exception types still
    /// propagate.
    /// </summary>
    public static GalvimexReportDraft? Load()
    {
        try
        {
            var p = Utils.GetConfigPath(FileName);
            return File.Exists(p)
                ? JsonSerializer.Deserialize<GalvimexReportDraft>(File.ReadAllText(p))
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException
                                        or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save()
    {
        try
        {
            var p = Utils.GetConfigPath(FileName);
            // The whole object is rewritten each time. On non-Windows systems the mode is then
            // narrowed to owner read and write.
            File.WriteAllText(p, JsonSerializer.Serialize(this));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(p, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type name is logged, which keeps draft content out of the log.
            // The in-memory draft is left unchanged.
            Logging.SaveLog("GalvimexReport: draft not saved (" + ex.GetType().Name + ")");
        }
    }

    public static void Delete()
    {
        try
        {
            var p = Utils.GetConfigPath(FileName);
            // A missing file is skipped, and IO or permission errors are swallowed, so Delete does
            // not throw for those cases.
            if (File.Exists(p))
                File.Delete(p);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            /* missing/locked draft is not a problem */
        }
    }
}

/// <summary>OS + arch + version for the diagnostics line (no PII). On macOS the
/// product version from `sw_vers -productVersion` is preferred; the result is cached
/// once per process.</summary>
public static class GalvimexSystemInfo
{
    /// <summary>
    /// Stays null until the first Describe call finishes; after that, every call returns the same
    /// string.
    /// </summary>
    private static string? _cached;

    public static string Describe()
    {
        if (_cached != null)
            return _cached;
        // Architecture names such as Arm64 become arm64, giving results like "macOS 14.5 (arm64)".
        var arch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            .ToString().ToLowerInvariant();
        string os;
        if (OperatingSystem.IsMacOS())
        {
            // If sw_vers yields nothing usable, the major.minor pair from Environment.OSVersion is
            // used instead.
            os = "macOS " + (SwVers() ?? Environment.OSVersion.Version.ToString(2));
        }
        else
        {
            os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        }
        return _cached = os + " (" + arch + ")";
    }

    private static string? SwVers()
    {
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "/usr/bin/sw_vers", "-productVersion")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            if (p == null)
                return null;
            // Output is read to the end before waiting, so the child cannot stall on a full pipe.
            // The wait that follows is capped at two seconds.
            var v = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(2000);
            // Only a non-empty answer shorter than 20 characters is accepted; anything else
            // returns null so that Describe falls back.
            return v.Length is > 0 and < 20 ? v : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException
                                        or System.InvalidOperationException)
        {
            // Launch failures, or a process that cannot be read, yield null instead of an
            // exception, which leaves Describe on its fallback.
            return null;
        }
    }
}
