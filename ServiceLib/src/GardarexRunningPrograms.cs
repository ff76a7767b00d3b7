/*
 * Lists the programs running on this machine as candidates for per-program routing. Snapshot reads
 * every process and takes its image path, or a name built from ProcessName. It hands the list to
 * Pick with the Windows and app directories, then gives each survivor a display title through
 * Titled. Pick drops background processes that have no path, system and app-directory executables,
 * and this app's own helpers and cores. It merges duplicates by ProgramKey and lists windowed
 * programs first. The macOS helpers find a program's .app bundle and read its executable name from
 * Info.plist, falling back to plutil.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib;

/// <param name="Process">What goes on the rule: a file name on Windows, a bundle identifier on macOS</param>
/// <param name="Title">What the dialog shows: the executable's description from its version info where Windows has one, the bundle's display name on macOS</param>
/// <param name="Path">Only to tell the host's own software from the rest. Not part of the rule</param>
/// <param name="HasWindow">A program with a window is one the user started themselves rather than a background program</param>
public sealed record GardarexRunningProgram(string Process, string Title, string? Path, bool HasWindow);

/// <summary>The programs running right now, for the dialog to offer. Knows nothing about the record format.</summary>
public static class GardarexRunningPrograms
{
    /// <summary>The program a connection is opened with is never the app's own helpers, which a user has no reason to route separately.</summary>
    private static readonly HashSet<string> OwnPrograms = new(
        new[] { "Gardarex", "ralraRia", "v2pnctl", "AmazTool", "GardarexSetup" }.Concat(CoreExes()).Select(GardarexPresetRules.ProgramKey),
        StringComparer.Ordinal);

    public static List<GardarexRunningProgram> Snapshot()
    {
        var running = new List<GardarexRunningProgram>();
        Process[] all;
        try
        {
            // If the processes cannot be enumerated at all, the result is an empty list rather
            // than an exception.
            all = Process.GetProcesses();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Gardarex: running programs", ex);
            return new();
        }

        foreach (var process in all)
        {
            // Each Process is disposed once read. A process that exits or denies access while
            // being read is skipped silently.
            using (process)
            {
                try
                {
                    var path = GardarexImport.ImagePath(process);
                    // Only Windows reports a main window here. On other systems HasWindow is
                    // always false, so a program needs a path to be listed.
                    var hasWindow = OperatingSystem.IsWindows() && process.MainWindowHandle != IntPtr.Zero;
                    // Without an image path the name falls back to ProcessName, with ".exe"
                    // appended on Windows to match the file-name form. Title starts as the same
                    // name.
                    var name = path is null ? OperatingSystem.IsWindows() ? process.ProcessName + ".exe" : process.ProcessName : Path.GetFileName(path);
                    running.Add(new(name, name, path, hasWindow));
                }
                catch
                {
                }
            }
        }

        var windows = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.Windows) : null;
        // Titled runs after Pick, so version info is read only for programs that survive the
        // filter.
        return Pick(running, windows, AppContext.BaseDirectory, OperatingSystem.IsMacOS()).Select(Titled)
            .OrderByDescending(p => p.HasWindow).ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The core processes. Read rather than hard-coded: a list kept here would go stale the moment a core is
    /// added or renamed.</summary>
    private static IEnumerable<string> CoreExes()
    {
        try
        {
            // Any failure reading core info falls back to the four fixed names below.
            return CoreInfoManager.Instance.GetCoreInfo().SelectMany(c => c.CoreExes ?? new List<string>()).ToList();
        }
        catch
        {
            return new[] { "xray", "sing-box", "mihomo", "naive" };
        }
    }

    /// <summary>Deterministic selection. The seams that <see cref="Snapshot"/> reads from the machine are arguments.</summary>
    public static List<GardarexRunningProgram> Pick(IEnumerable<GardarexRunningProgram> all, string? systemDir, string ownDir, bool mac)
    {
        var picked = new List<GardarexRunningProgram>();
        foreach (var program in all)
        {
            // Without a path there is no way to show more than the name, which is what typing it does anyway.
            var path = program.Path;
            // A windowed program with no path is still offered, by name alone.
            if (path is null && !program.HasWindow)
            {
                continue;
            }

            // Example: with systemDir C:\Windows, C:\Windows\explorer.exe is dropped. So is
            // anything under the app's own base directory.
            if (path is not null && (Under(path, systemDir) || Under(path, ownDir)))
            {
                continue;
            }

            var chosen = program;
            if (mac)
            {
                // On macOS only executables inside a .app bundle outside the system locations are
                // offered. Example: /Applications/Foo.app/Contents/MacOS/Foo gets the title Foo.
                var bundle = path is null ? null : MacBundleOf(path);
                if (bundle is null || IsMacSystemPath(bundle))
                {
                    continue;
                }

                chosen = program with { Title = Path.GetFileNameWithoutExtension(bundle) };
            }

            // A name that NormalizeProgram rejects, or one that matches this app's own programs
            // under ProgramKey, is dropped.
            if (GardarexPresetRules.NormalizeProgram(chosen.Process) is not { } normalized || OwnPrograms.Contains(GardarexPresetRules.ProgramKey(normalized)))
            {
                continue;
            }

            chosen = chosen with { Process = normalized };

            // Duplicates are matched by ProgramKey. The first instance stays unless a later one
            // has a window and the kept one does not.
            var at = picked.FindIndex(p => GardarexPresetRules.ProgramKey(p.Process) == GardarexPresetRules.ProgramKey(normalized));
            if (at < 0)
            {
                picked.Add(chosen);
            }
            else if (chosen.HasWindow && !picked[at].HasWindow)
            {
                picked[at] = chosen;
            }
        }

        // Windowed applications first, then the rest, so the list the user is asked to choose from is short at the top.
        return picked.OrderByDescending(p => p.HasWindow).ThenBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <remarks>After a separator: <c>WindowsApps</c> shares the directory's first bytes, and ordinal comparison is culture-agnostic.</remarks>
    private static bool Under(string path, string? dir)
        => !dir.IsNullOrEmpty() && path.Length > dir!.TrimEnd('/', '\\').Length
           && path.StartsWith(dir.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)
           && path[dir.TrimEnd('/', '\\').Length] is '/' or '\\';

    /// <summary>The name the program gives itself.</summary>
    private static GardarexRunningProgram Titled(GardarexRunningProgram program)
    {
        // Titles come from version info only on Windows, and only when a path is known.
        if (!OperatingSystem.IsWindows() || program.Path is null)
        {
            return program;
        }

        try
        {
            var description = FileVersionInfo.GetVersionInfo(program.Path).FileDescription?.Trim();
            // A blank or missing FileDescription keeps the file name as the title, and so does a
            // failure to read the version info.
            return description.IsNullOrEmpty() ? program : program with { Title = description! };
        }
        catch
        {
            return program;
        }
    }

    public static string? MacBundleOf(string path)
    {
        // The match is ordinal, so it is case-sensitive.
        var at = path.IndexOf(".app/Contents/MacOS/", StringComparison.Ordinal);
        // The marker must sit at the first ".app/", so an executable in a bundle nested inside
        // another bundle returns null. Otherwise the result ends at ".app", for example
        // /Applications/Foo.app.
        return at < 0 || path.IndexOf(".app/", StringComparison.Ordinal) != at ? null : path[..(at + ".app".Length)];
    }

    private static bool IsMacSystemPath(string bundle)
        => bundle.StartsWith("/System/", StringComparison.Ordinal)
           || bundle.StartsWith("/Library/Apple/", StringComparison.Ordinal)
           || bundle.StartsWith("/usr/", StringComparison.Ordinal);

    /// <remarks>
    /// System Integrity Protection keeps third-party administrators out of <c>/System</c>, <c>/usr</c>, <c>/bin</c> and
    /// <c>/sbin</c>; what a user can route without elevated rights is under <c>/Applications</c> or their own directory.
    /// </remarks>
    public static string? MacExecutable(string bundle)
    {
        // Trimming a trailing slash keeps the fallback name below from being empty, since
        // Path.GetFileNameWithoutExtension of "Foo.app/" is empty.
        bundle = bundle.TrimEnd('/');
        var contents = Path.Combine(bundle, "Contents");
        if (!Directory.Exists(contents))
        {
            // A path with no Contents directory is not treated as a bundle.
            return null;
        }

        // Read inside the package rather than with a hard-coded command name, which moves if Apple changes it.
        var file = Path.Combine(contents, "Info.plist");
        var executable = ReadPlistString(file, "CFBundleExecutable") ?? PlutilString(file, "CFBundleExecutable");
        if (executable.IsNullOrEmpty())
        {
            var macos = Path.Combine(contents, "MacOS");
            var only = Directory.Exists(macos) ? Directory.GetFiles(macos) : Array.Empty<string>();
            // With no CFBundleExecutable, a lone file in Contents/MacOS is taken as the
            // executable. Otherwise the bundle's name without .app is used.
            executable = only.Length == 1 ? Path.GetFileName(only[0]) : Path.GetFileNameWithoutExtension(bundle);
        }

        // The result goes through the same normalisation that Pick applies, and may be null.
        return GardarexPresetRules.NormalizeProgram(executable);
    }

    /// <summary>A string value from an XML property list. Null for a binary list or when the file cannot be read.</summary>
    public static string? ReadPlistString(string file, string key)
    {
        try
        {
            if (!File.Exists(file))
            {
                return null;
            }

            using var stream = File.OpenRead(file);

            // The binary format (bplist00) is not read here.
            var head = new byte[8];
            // Fewer than six bytes cannot be a plist. A bplist header means the binary form, which
            // MacExecutable then reads through plutil.
            if (stream.Read(head, 0, head.Length) < 6 || Encoding.ASCII.GetString(head).StartsWith("bplist", StringComparison.Ordinal))
            {
                return null;
            }

            // The stream is rewound because the header check consumed up to eight bytes.
            stream.Position = 0;
            // Ignoring the DTD and setting no resolver lets the plist's DOCTYPE pass without being
            // fetched or processed.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var dict = XDocument.Load(reader, LoadOptions.None).Root?.Element("dict");
            // Only the root's first dict is searched. The value is the element right after the
            // first key whose text matches.
            var value = dict?.Elements("key").FirstOrDefault(k => k.Value == key)?.ElementsAfterSelf().FirstOrDefault();
            // A value of any other type, such as an array or a boolean, gives null.
            return value is { Name.LocalName: "string" } ? value.Value.Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    private static string? PlutilString(string file, string key)
    {
        // Outside macOS no process is started.
        if (!OperatingSystem.IsMacOS() || !File.Exists(file))
        {
            return null;
        }

        try
        {
            // Each ArgumentList entry is passed as its own argument with no shell involved, so a
            // key or path with spaces needs no quoting.
            using var tool = Process.Start(new ProcessStartInfo("/usr/bin/plutil")
            {
                // The key and the file are separate arguments
                ArgumentList = { "-extract", key, "raw", "-o", "-", file },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (tool is null)
            {
                return null;
            }

            // Standard output is read to the end before waiting, so the tool cannot block on a
            // full pipe. Empty output counts as no value.
            var text = tool.StandardOutput.ReadToEnd().Trim();
            // The tool must exit within three seconds with code 0; otherwise the result is null,
            // even if text was read.
            return tool.WaitForExit(3000) && tool.ExitCode == 0 && text.Length > 0 ? text : null;
        }
        catch
        {
            return null;
        }
    }
}
