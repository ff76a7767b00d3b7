/*
 * Decides whether an executable carries the cap_net_admin file capability by running the getcap
 * tool on the path and, if the path is a symbolic link, on its target too. HasNetAdmin drives the
 * check: Resolve supplies the candidate paths, RunGetCap tries each getcap location in turn and
 * returns the first non-blank output, and a substring test on that output decides. Exceptions are
 * swallowed, and a sibling ".caps" file is accepted when no output mentions the capability.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace ServiceLib.Common;

/// <summary>Linux file capabilities: whether a binary carries
/// cap_net_admin.</summary>
public static class LinuxCaps
{
    /// <summary>
    /// Tried in order; the bare name falls back to a PATH lookup when neither fixed location
    /// exists.
    /// </summary>
    private static readonly string[] GetCapBins = ["/usr/sbin/getcap", "/sbin/getcap", "getcap"];

    /// <summary>Also checks the file's link target, so a /proc fd link
    /// counts.</summary>
    public static bool HasNetAdmin(string path)
    {
        // Missing or empty paths return false at once, without starting getcap and without the
        // .caps fallback.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            foreach (string cand in Resolve(path))
            {
                string o = RunGetCap(cand);
                // A case-insensitive substring match, so output such as
                // "cap_net_admin,cap_net_raw=ep" counts.
                if (o.Contains("cap_net_admin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Fallback: a .caps marker file beside the binary.
        return File.Exists(path + ".caps");
    }

    /// <summary>The path, then its link target: /proc and /dev/fd carry caps on
    /// the file they point at.</summary>
    public static IEnumerable<string> Resolve(string path)
    {
        // The original path always comes first, so its own result is checked before the link
        // target's.
        List<string> list = new List<string> { path };
        try
        {
            FileInfo fi = new FileInfo(path);
            // LinkTarget is null for a non-link, and only one level of linking is followed.
            string raw = fi.LinkTarget;
            if (raw is { Length: > 0 })
            {
                // A relative target is resolved against the link's directory, e.g. /usr/bin/foo ->
                // ../lib/foo/foo gives /usr/lib/foo/foo.
                string full = Path.IsPathRooted(raw)
                    ? raw
                    : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), raw));
                // A target equal to the path is not added, so getcap is not run on it twice.
                if (!string.Equals(full, path, StringComparison.Ordinal))
                {
                    list.Add(full);
                }
            }
        }
        catch
        {
        }

        return list;
    }

    private static string RunGetCap(string path)
    {
        foreach (string bin in GetCapBins)
        {
            try
            {
                // The argument-list form passes the path as a single argument with no shell
                // quoting.
                ProcessStartInfo psi = new ProcessStartInfo(bin, [path]);
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null)
                    {
                        continue;
                    }

                    // Output is read to the end before the bounded two-second wait.
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(2000);
                    // Blank output, as for a file with no capabilities, falls through to the next
                    // location.
                    if (!string.IsNullOrWhiteSpace(o))
                    {
                        return o;
                    }
                }
            }
            catch (Win32Exception)
            {
                // ENOENT, try next bin.
            }
            catch
            {
            }
        }

        // Empty when every location fails or prints nothing, which HasNetAdmin treats as no match.
        return "";
    }
}
