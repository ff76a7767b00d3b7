/*
 * Performs the disk and process operations of the update helper's swap directly on the real file
 * system and on Windows processes. The static swap logic calls them through the interface, and
 * failures here surface as exceptions that its retry and rollback code catch. Only WaitForExit
 * turns lookup errors into a true result.
 */
using System.Diagnostics;
using System.IO;

namespace ServiceLib.Services;

// Real disk / process backend for the Core update helper (Windows).
public sealed class GalvimexWinApplyFs : IGalvimexApplyFs
{
    public bool WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // ProcessName carries no extension, so it is compared with the executable name
            // stripped of ".exe", which is "TER" for TER.exe.
            if (!string.Equals(p.ProcessName, Path.GetFileNameWithoutExtension(GalvimexWinUpdate.ExeName), StringComparison.OrdinalIgnoreCase))
            {
                return true; // PID was reused by something else: it is already gone for us
            }
            return p.WaitForExit(timeout);
        }
        catch (ArgumentException)
        {
            return true; // already gone
        }
        catch (InvalidOperationException)
        {
            // Thrown when the process exits between the lookup and the name or wait call, so it
            // also counts as gone.
            return true;
        }
    }

    public bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    public int CountFiles(string dir) => Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count();

    public void Rename(string from, string to) => Directory.Move(from, to);

    public void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        // Directories are created first so that empty folders are copied too and every file below
        // has its parent; files then overwrite anything already at the target.
        foreach (var d in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
        }
        foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)), overwrite: true);
        }
    }

    public void DeleteTree(string path) => Directory.Delete(path, recursive: true);

    public void Start(string exe)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // The Process handle is disposed at once; the started program keeps running and nothing
        // waits for it.
        using var _ = Process.Start(psi);
    }

    public void Sleep(TimeSpan t) => Thread.Sleep(t);
}
