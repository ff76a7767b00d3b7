// Small helpers the Gardarex files share: the app's deep links, program names for routing rules,
// a process's image path, and what Windows knows about how this process was started.
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ServiceLib;

/// <summary>
/// A <c>gardarex://</c> link: <c>gardarex://add/&lt;subscription URL&gt;</c>, <c>gardarex://import/…</c>
/// or <c>gardarex://add?url=&lt;escaped URL&gt;</c>.
/// </summary>
public sealed record GardarexDeepLink(string? SubscriptionUrl)
{
    public const string Scheme = "gardarex://";

    public static GardarexDeepLink? Parse(string text)
    {
        var line = text?.Trim() ?? string.Empty;
        if (!line.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var rest = line[Scheme.Length..];
        string? url = null;
        foreach (var verb in new[] { "add", "import", "sub", "subscribe" })
        {
            if (rest.StartsWith(verb + "/", StringComparison.OrdinalIgnoreCase))
            {
                url = Uri.UnescapeDataString(rest[(verb.Length + 1)..]);
            }
            else if (rest.StartsWith(verb + "?", StringComparison.OrdinalIgnoreCase))
            {
                url = Utils.ParseQueryString(rest[verb.Length..])["url"];
            }
        }
        return new GardarexDeepLink(url != null && GardarexSubs.IsHttpLink(url) ? url : null);
    }
}

/// <summary>Program lists for the cores' process rules.</summary>
public static class GardarexPins
{
    /// <summary>The names as the core matches them (with ".exe" on Windows), each once.</summary>
    public static List<string> ProgramNames(IEnumerable<string> names)
        => names.Where(n => n.IsNotEmpty())
            .Select(n => OperatingSystem.IsWindows() && !n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n + ".exe" : n)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}

public static class GardarexImport
{
    /// <summary>The program file of a process; null when it cannot be read.</summary>
    public static string? ImagePath(Process process)
    {
        try
        {
            return OperatingSystem.IsLinux() ? new FileInfo($"/proc/{process.Id}/exe").LinkTarget : process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}

[SupportedOSPlatform("windows")]
public static class GardarexWindowsTrail
{
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, ref BasicInformation info, int size, out int length);

    [DllImport("kernel32.dll")]
    private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);

    /// <summary>"started by explorer.exe (pid 1234) ← userinit.exe (pid 1100)": up to four parents.</summary>
    public static string Lineage()
    {
        var chain = new List<string>();
        try
        {
            var current = Process.GetCurrentProcess();
            for (var i = 0; i < 4; i++)
            {
                var info = new BasicInformation();
                if (NtQueryInformationProcess(current.Handle, 0, ref info, Marshal.SizeOf<BasicInformation>(), out _) != 0)
                {
                    break;
                }
                var parent = Process.GetProcessById((int)info.InheritedFromUniqueProcessId);
                chain.Add($"{parent.ProcessName}.exe (pid {parent.Id})");
                current = parent;
            }
        }
        catch
        {
            // a parent that has exited or that this user may not open ends the chain
        }
        return chain.Count == 0 ? "started by an unknown program" : "started by " + string.Join(" ← ", chain);
    }

    /// <summary>A warning when Windows runs this process inside a job object, which ends it together with the program that started it.</summary>
    public static string? SharedJobWarning()
    {
        try
        {
            return IsProcessInJob(Process.GetCurrentProcess().Handle, IntPtr.Zero, out var inJob) && inJob
                ? "Gardarex: this process runs inside a Windows job of the program that started it; closing that program may close Gardarex too."
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Logs the system event log's errors and critical events between the two moments.</summary>
    public static void LogEvents(DateTimeOffset from, DateTimeOffset to)
    {
        try
        {
            var query = $"*[System[(Level=1 or Level=2) and TimeCreated[@SystemTime>='{from.UtcDateTime:yyyy-MM-ddTHH:mm:ss}Z' and @SystemTime<='{to.UtcDateTime:yyyy-MM-ddTHH:mm:ss}Z']]]";
            using var process = Process.Start(new ProcessStartInfo("wevtutil.exe", $"qe System /q:\"{query}\" /f:text /c:20 /rd:true")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (process == null)
            {
                return;
            }
            var text = process.StandardOutput.ReadToEnd();
            process.WaitForExit(10000);
            Logging.SaveLog(text.IsNullOrEmpty() ? "Gardarex: the system log has no errors from that time." : "Gardarex: system events from that time:\n" + text.Trim());
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexWindowsTrail), ex);
        }
    }
}
