/*
 * Finds the real file a root-rights launch would run and accepts it only when it and each folder
 * above it up to / belong to uid 0 and have neither group nor other write bits. A core file under
 * the data bin folder is first mapped to the same relative path under the install bin folder, then
 * resolved with RealPath and checked by IsRootOwnedChain; the launcher and the app's own
 * executable take the same resolve-then-check path. The public entry points have overloads that
 * take the resolver and a StatFunc, so the checks can run on supplied data. Failures give null or
 * false, mostly with a reason.
 */
using System.Diagnostics;
using System.Globalization;

namespace ServiceLib.Common;

// Resolves the binary that is to run with root rights, following symlinks. It then makes
// sure that neither the binary nor any folder above it can be changed by anyone but root.
// A wrong verdict fails closed: the launch is refused.
public static class RootCoreGuard
{
    /// <summary>
    /// Gives owner uid and permission bits for a path, or null when they cannot be read; null fails
    /// the check.
    /// </summary>
    public delegate (long uid, int mode)? StatFunc(string path);

    /// <summary>
    /// Octal 022: group write (020) plus other write (002).
    /// </summary>
    private const int GroupOrOtherWrite = 0b010_010;

    public const string LauncherName = "obrolin-core-root";

    // Maps a file under the data bin folder onto its copy in the install folder. A file outside it is left alone.
    public static string InstallCopyOf(string fileName, string dataBin, string installBin)
    {
        // With dataBin "/d/bin" and installBin "/i/bin", "/d/bin/xray/xray" maps to
        // "/i/bin/xray/xray". The added slash keeps "/d/binx/f" from matching.
        var dataPrefix = dataBin.TrimEnd('/') + "/";
        if (!fileName.StartsWith(dataPrefix, StringComparison.Ordinal))
        {
            return fileName;
        }

        var relative = fileName[dataPrefix.Length..];
        if (relative.Length == 0)
        {
            return fileName;
        }

        var parts = relative.Split('/');
        // A path with an empty, "." or ".." part is returned unchanged rather than mapped, so
        // "/d/bin/../x" is resolved as given.
        if (parts.Any(part => part == "" || part == "." || part == ".."))
        {
            return fileName;
        }

        return installBin.TrimEnd('/') + "/" + relative;
    }

    // Owned by root and not writable by group or others, for the file itself and every
    // component above it.
    public static bool IsRootOwnedChain(string realPath, StatFunc stat, out string reason)
    {
        // Only absolute paths without "." or ".." parts are checked; an empty part from "//" is
        // still allowed.
        if (!realPath.StartsWith('/') || realPath.Split('/').Any(part => part is "." or ".."))
        {
            reason = realPath + ": not an absolute path";
            return false;
        }

        // For "/opt/a/core" the checks run on "/opt/a/core", "/opt/a", "/opt" and "/", stopping at
        // the first failure.
        for (string? path = realPath; path != null; path = ParentOf(path))
        {
            if (stat(path) is not { } meta)
            {
                reason = path + ": cannot be checked";
                return false;
            }

            if (meta.uid != 0)
            {
                reason = $"{path}: owned by uid {meta.uid}, not root";
                return false;
            }

            // Mode 0755 passes; 0775 fails because 020 is set, and the reason shows the mode in
            // octal.
            if ((meta.mode & GroupOrOtherWrite) != 0)
            {
                reason = path + ": writable by group or others (" + Convert.ToString(meta.mode, 8) + ")";
                return false;
            }
        }

        reason = "";
        return true;
    }

    internal static string? ParentOf(string path)
    {
        // Trailing slashes come off except for "/" itself: "/opt/" gives "/", and a name with no
        // slash also gives "/".
        var trimmed = path.Length > 1 ? path.TrimEnd('/') : path;
        if (trimmed == "/")
        {
            return null;
        }

        var slash = trimmed.LastIndexOf('/');
        return slash > 0 ? trimmed[..slash] : "/";
    }

    public static string? ResolveForRoot(string fileName, out string reason)
    {
        return ResolveForRoot(fileName, Utils.GetBinPath(""), Utils.GetBaseDirectory("bin"), RealPath, StatPath, out reason);
    }

    public static string? ResolveForRoot(
        string fileName, string dataBin, string installBin, Func<string, string?> realPath, StatFunc stat,
        out string reason)
    {
        var copy = InstallCopyOf(fileName, dataBin, installBin);
        if (realPath(copy) is not { } resolved)
        {
            reason = copy + ": not found in the install folder";
            return null;
        }

        // The reason is the one IsRootOwnedChain sets; the resolved path comes back only when the
        // chain passes.
        return IsRootOwnedChain(resolved, stat, out reason) ? resolved : null;
    }

    public static string? ResolveLauncher(out string reason)
    {
        return ResolveLauncher(Utils.GetBaseDirectory("bin"), RealPath, StatPath, out reason);
    }

    public static string? TrustedAppPath()
    {
        return TrustedAppPath(Utils.GetExePath(), RealPath, StatPath);
    }

    // Our own executable, resolved, when it passes the same root ownership check.
    public static string? TrustedAppPath(string exePath, Func<string, string?> realPath, StatFunc stat)
    {
        // An empty path, or one that cannot be resolved, gives null with no reason.
        if (string.IsNullOrEmpty(exePath) || realPath(exePath) is not { } resolved)
        {
            return null;
        }

        return IsRootOwnedChain(resolved, stat, out _) ? resolved : null;
    }

    public static string? ResolveLauncher(
        string installBin, Func<string, string?> realPath, StatFunc stat, out string reason)
    {
        var launcher = installBin.TrimEnd('/') + "/" + LauncherName;
        if (realPath(launcher) is not { } resolved)
        {
            reason = launcher + ": not found in the install folder";
            return null;
        }

        return IsRootOwnedChain(resolved, stat, out reason) ? resolved : null;
    }

    // The install bin folder, with symlinks resolved outside Windows.
    public static string InstallBin()
    {
        var basePath = Utils.GetBaseDirectory("bin").TrimEnd('/', '\\');
        // On Windows, or when resolving fails, the trimmed path is returned as it is.
        return !Utils.IsWindows() && RealPath(basePath) is { } resolved ? resolved : basePath;
    }

    public static string? RealPath(string path)
    {
        try
        {
            var prefix = "/";
            // The full path is walked component by component. At the first symlink, its final
            // target plus the remaining components are resolved again, so links in folders are
            // followed too: with "/a/l" linking to "/b", "/a/l/f" becomes RealPath("/b/f"). Any
            // exception gives null.
            var components = Path.GetFullPath(path).Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < components.Length; i++)
            {
                var built = Path.Combine(prefix, components[i]);
                FileSystemInfo info = Directory.Exists(built) ? new DirectoryInfo(built) : new FileInfo(built);
                if (!info.Exists)
                {
                    return null;
                }

                if (info.LinkTarget != null)
                {
                    // A link whose final target does not exist gives null.
                    if (info.ResolveLinkTarget(returnFinalTarget: true) is not { Exists: true } target)
                    {
                        return null;
                    }

                    var rest = string.Join("/", components.Skip(i + 1));
                    return RealPath(rest.Length == 0 ? target.FullName : Path.Combine(target.FullName, rest));
                }

                prefix = built;
            }

            // Stays "/" when the path has no components.
            return prefix;
        }
        catch
        {
            return null;
        }
    }

    // uid and octal mode from the system's stat.
    private static (long uid, int mode)? StatPath(string path)
    {
        try
        {
            // Uses /usr/bin/stat when present, otherwise /bin/stat. "%u %a" asks for the numeric
            // owner and the octal access bits, and "--" keeps a path starting with '-' from being
            // read as an option.
            var startInfo = new ProcessStartInfo(File.Exists("/usr/bin/stat") ? "/usr/bin/stat" : "/bin/stat")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var argument in new[] { "-c", "%u %a", "--", path })
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return null;
            }

            var stdout = process.StandardOutput.ReadToEnd();
            // Standard output is read to the end before waiting. The process must then exit within
            // five seconds with code 0, or the result is null.
            return process.WaitForExit(5000) && process.ExitCode == 0 ? ParseStat(stdout) : null;
        }
        catch
        {
            return null;
        }
    }

    public static (long uid, int mode)? ParseStat(string? output)
    {
        // Exactly two fields are required: a uid made only of digits and a mode of one to four
        // octal digits. "0 755" gives (0, 493) and "0 4755" gives (0, 2541); anything else gives
        // null.
        var parts = (output ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2
            || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var uid)
            || parts[1].Length is 0 or > 4
            || parts[1].Any(ch => ch is < '0' or > '7'))
        {
            return null;
        }

        return (uid, Convert.ToInt32(parts[1], 8));
    }
}
