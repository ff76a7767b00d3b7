// Which process listens on a local TCP port: Linux reads /proc, Windows asks netstat, macOS lsof.
namespace ServiceLib;

/// <summary>A process that holds a local port.</summary>
public sealed class GardarexPortHolder(int pid, string? path)
{
    /// <summary>
    /// The process id passed in; Find takes it from /proc, netstat or lsof.
    /// </summary>
    public int Pid { get; } = pid;
    /// <summary>
    /// Null when ImagePath could not read the image, for example because the process exited or
    /// access was denied.
    /// </summary>
    public string? Path { get; } = path;

    /// <summary>Whether the program lies under <paramref name="folder"/>.</summary>
    public bool IsFrom(string folder)
        => Path.IsNotEmpty() && folder.IsNotEmpty()
           && Path!.StartsWith(folder.TrimEnd('/', '\\') + System.IO.Path.DirectorySeparatorChar,
               OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// A Path of "/opt/app/core" with pid 42 gives "core (pid 42)"; an empty or null Path gives "?
    /// (pid 42)".
    /// </summary>
    public string Describe() => $"{(Path.IsNullOrEmpty() ? "?" : System.IO.Path.GetFileName(Path))} (pid {Pid})";
}

public sealed record GardarexPortWaitResult(bool Free, GardarexPortHolder? Holder, bool Killed);

public static class GardarexPortOwner
{
    /// <summary>The process listening on 127.0.0.1/any address at <paramref name="port"/>, or null.</summary>
    public static GardarexPortHolder? Find(int port)
    {
        try
        {
            // On any OS other than these three, pid stays null, so Find returns null.
            var pid = OperatingSystem.IsLinux() ? LinuxPid(port)
                : OperatingSystem.IsWindows() ? WindowsPid(port)
                : OperatingSystem.IsMacOS() ? MacPid(port) : null;
            // A pid whose image cannot be read still yields a holder, with a null Path.
            return pid is { } id ? new GardarexPortHolder(id, ImagePath(id)) : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexPortOwner), ex);
            return null;
        }
    }

    internal static string? ImagePath(int pid)
    {
        try
        {
            // GetProcessById throws when no process has that id, for example one that exited after
            // the lookup; the catch turns that into null.
            using var process = Process.GetProcessById(pid);
            return GardarexImport.ImagePath(process);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A listening socket (state 0A) on the port in /proc/net/tcp(6), then the process whose fd points at its inode.</summary>
    private static int? LinuxPid(int port)
    {
        // Port 10808 becomes "2A38" and port 80 becomes "0050", matching the kernel's uppercase
        // four-digit hex ports.
        var hexPort = port.ToString("X4");
        var inodes = new HashSet<string>();
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" }.Where(File.Exists))
        {
            // Skip(1) drops the column header line of each table.
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                // The fields are: 1 local address as "hexip:hexport", 3 state, 9 socket inode.
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The ":" prefix anchors the match to the port, so every local address on that
                // port counts.
                if (f.Length > 9 && f[3] == "0A" && f[1].EndsWith(":" + hexPort, StringComparison.Ordinal))
                {
                    // This is the text that a socket fd symlink reads as, so the LinkTarget values
                    // below can be looked up in the set directly.
                    inodes.Add($"socket:[{f[9]}]");
                }
            }
        }
        if (inodes.Count == 0)
        {
            return null;
        }
        // Numeric entries are pids; the first one holding any matching inode wins.
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(System.IO.Path.GetFileName(dir), out var pid))
            {
                continue;
            }
            try
            {
                // Listing fd of a process owned by another user, or one that has exited, throws,
                // and the catch skips that process.
                if (Directory.EnumerateFileSystemEntries(System.IO.Path.Combine(dir, "fd"))
                    .Any(fd => new FileInfo(fd).LinkTarget is { } target && inodes.Contains(target)))
                {
                    return pid;
                }
            }
            catch
            {
                // another user's process, or gone
            }
        }
        return null;
    }

    private static int? WindowsPid(int port)
    {
        // IPv4 lines come first, so an IPv4 listener is found before an IPv6 one.
        var output = Run("netstat", "-ano -p TCP") + Run("netstat", "-ano -p TCPv6");
        foreach (var line in output.Split('\n'))
        {
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (f.Length >= 5 && f[0] == "TCP" && f[1].EndsWith(":" + port, StringComparison.Ordinal)
                && f[3] == "LISTENING" && int.TryParse(f[4], out var pid))
            {
                return pid;
            }
        }
        return null;
    }

    /// <summary>
    /// With -t, lsof prints only pids, one per line. The first is taken, and empty output fails the
    /// parse and gives null.
    /// </summary>
    private static int? MacPid(int port)
        => int.TryParse(Run("/usr/sbin/lsof", $"-nP -iTCP:{port} -sTCP:LISTEN -t").Split('\n')[0].Trim(), out var pid) ? pid : null;

    private static string Run(string file, string args)
    {
        // Process.Start can return null, which becomes empty output here.
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
        if (process == null)
        {
            return string.Empty;
        }
        // Stdout is read to its end before waiting, so a full pipe cannot block the child while
        // this method waits on it.
        var text = process.StandardOutput.ReadToEnd();
        // The result is ignored, since the text is already read; the wait is capped at 5 seconds.
        process.WaitForExit(5000);
        return text;
    }
}
