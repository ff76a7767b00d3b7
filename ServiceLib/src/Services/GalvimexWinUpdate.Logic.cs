/*
 * Prepares and performs an in-place update of the desktop Core on Windows. The running app stages
 * a downloaded archive with StageFromZip, which checks every entry path and the unpacked size.
 * StartApplyHelper then launches the staged TER.exe with the apply flag and its own process id.
 * That helper enters TryRunFromArgs, checks its arguments and location, and calls Run, which waits
 * for the old process, renames the install folder aside, copies itself in and starts it, rolling
 * back on failure. The next normal start logs the result file, then deletes old folders and stale
 * images unless UpdateInProgress is set.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using ServiceLib.Common;

namespace ServiceLib.Services;

// On Windows a process that is running keeps its own files locked: the Core
// cannot overwrite itself or delete its own folder.
//
// So the Core never updates ITSELF. When a new Core has been downloaded and
// unpacked, the new Core is started in a special mode (--ter-apply-update),
// and that process swaps the folders:
//
//   <app>/             ->  <app>.old-<version>/   (old Core)
//   <staged image>/    ->  copied into <app>/     (new Core)
//
// Then the new Core is started. If the copy fails, the new folder is removed,
// the old one is renamed back and the old Core is started again.
public static class GalvimexWinUpdate
{
    private const string _tag = "GalvimexWinUpdate";

    /// <summary>
    /// Must be the first argument exactly; IsApplyMode and ParseApplyArgs compare it ordinally, so
    /// a different case or extra spaces leave the program in normal mode.
    /// </summary>
    public const string ApplyFlag = "--ter-apply-update";
    /// <summary>
    /// Serves as the file to start and, without its extension, as the only process name WaitForExit
    /// waits for; an archive without it at its root or one folder down is refused.
    /// </summary>
    public const string ExeName = "TER.exe";

    // The old Core has to be gone before its folder is touched.
    public static readonly TimeSpan WaitOldExit = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Retry makes up to this many attempts and sleeps RetryDelay after each failure, so a step
    /// that never succeeds costs about ten seconds.
    /// </summary>
    public const int Retries = 10;

    // Limits for untrusted archives.
    public const int MaxEntries = 20_000;
    /// <summary>
    /// Checked against the bytes actually read from the decompressed streams, not against the sizes
    /// the archive declares.
    /// </summary>
    public const long MaxTotalBytes = 1_610_612_736; // 1.5 GB

    /// An archive entry is safe only if every path segment is a real name.
    public static bool IsSafeEntryName(string name)
    {
        // Colons are refused, so drive-qualified names and alternate data stream names cannot be
        // formed.
        if (name.IsNullOrEmpty() || name.Contains('\0') || name.Contains(':'))
        {
            return false;
        }
        var norm = name.Replace('\\', '/');
        // A leading slash would make Path.Combine ignore the root, so absolute names are refused
        // once the separators are normalised.
        if (norm.StartsWith('/'))
        {
            return false;
        }
        foreach (var seg in norm.Split('/'))
        {
            // Empty and "." segments, as in "a//b" or "./a", do not change the location and are
            // skipped.
            if (seg == "." || seg.Length == 0)
            {
                continue;
            }
            // For "a/../b" the ".." segment trims to nothing here, so the whole name is refused.
            if (seg.Trim(' ', '.').Length == 0)
            {
                return false; // ".." and Windows-stripped nonsense
            }
        }
        return true;
    }

    /// Target path for an entry, or null if it would land outside root.
    public static string? SafeTarget(string root, string entryName)
    {
        if (!IsSafeEntryName(entryName))
        {
            return null;
        }
        // The root is made absolute and stripped of trailing separators, so the prefix test below
        // expects exactly one separator after it.
        var full = Path.GetFullPath(root).TrimEnd('/', '\\');
        var target = Path.GetFullPath(Path.Combine(full, entryName.Replace('\\', '/')));
        // The appended separator keeps a sibling such as C:\stage2 from matching the root
        // C:\stage; a target equal to the root itself, as for the entry ".", also fails and gives
        // null.
        return target.StartsWith(full + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? target
            : null;
    }

    /// Where app-root files start inside the archive, or null when there is no TER.exe at all.
    public static string? FindAppRootPrefix(IEnumerable<string> entryNames)
    {
        // Holds the first one-level wrapper folder seen; a root-level TER.exe found later still
        // wins because that case returns at once.
        string? nested = null;
        foreach (var name in entryNames)
        {
            var parts = name.Replace('\\', '/').Split('/');
            // Only the last path segment is compared, case-insensitively; directory entries end in
            // "/" and so have an empty last segment.
            if (!string.Equals(parts[^1], ExeName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (parts.Length == 1)
            {
                return string.Empty; // TER.exe is at the root
            }
            // Deeper matches such as "a/b/TER.exe" are ignored, so only the root or a single
            // wrapper level counts.
            if (parts.Length == 2 && nested == null)
            {
                nested = parts[0] + "/"; // wrapper folder, first match wins
            }
        }
        return nested;
    }

    public static string SanitizeVersion(string v)
    {
        v = (v ?? string.Empty).Trim();
        // Build metadata after '+' and anything after whitespace are cut off first, so
        // "1.4.0+g1a2b" becomes "1.4.0".
        var pm = v.IndexOfAny(new[] { '+', ' ', '\t' });
        if (pm >= 0)
        {
            v = v[..pm];
        }
        // Only ASCII letters, digits, '-' and '.' survive; a result that is empty or longer than
        // 32 characters falls back to "prev", as does a null input.
        var filtered = new string(v.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.').ToArray());
        return filtered is { Length: > 0 and <= 32 } ? filtered : "prev";
    }

    public static bool IsInside(string root, string path)
    {
        // Both sides get exactly one trailing separator, so a path equal to the root counts as
        // inside, while C:\app2 is not inside C:\app.
        var r = Path.GetFullPath(root).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        var p = Path.GetFullPath(path).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        return p.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }

    /// True when the program was started as the update helper.
    public static bool IsApplyMode(string[] args) => args is { Length: > 0 } && args[0] == ApplyFlag;

    /// Parses the apply-mode arguments, or null if they are not exactly right.
    /// "--ter-apply-update" "<appdir>" "<oldPid>"
    public static GalvimexApplyArgs? ParseApplyArgs(string[] args)
    {
        // Anything else yields null: exactly three arguments, a rooted app directory without NUL
        // characters, and a positive pid of plain digits; NumberStyles.None refuses signs and
        // spaces, so "+12" or " 12" fail.
        if (args is not { Length: 3 }
            || args[0] != ApplyFlag
            || args[1].IsNullOrEmpty() || args[1].Contains('\0')
            || !Path.IsPathRooted(args[1])
            || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out var pid)
            || pid <= 0)
        {
            return null;
        }
        // The app directory is stored absolute and without a trailing separator, which
        // IsAllowedApply relies on for its equality test and BuildPlan relies on when it appends
        // ".old-".
        return new GalvimexApplyArgs(Path.GetFullPath(args[1]).TrimEnd('/', '\\'), pid);
    }

    /// The caller is our images folder, not the production app nor a copy inside it.
    public static bool IsAllowedApply(GalvimexApplyArgs a, string ownDir, string updateRoot) =>
        IsInside(updateRoot, ownDir)
        && !IsInside(updateRoot, a.AppDir)
        && !string.Equals(
            Path.GetFullPath(ownDir).TrimEnd('/', '\\'), a.AppDir, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------
    // THE SWAP
    // ------------------------------------------------------------------

    /// The complete swap, as data. `exists` is what the disk looks like right now.
    public static GalvimexApplyPlan BuildPlan(string appDir, string sourceDir, string oldVersion, Func<string, bool> exists)
    {
        // For appDir C:\TER and version "2.1.0" this gives C:\TER.old-2.1.0; the suffix is
        // appended to the path, so the result is always a sibling of appDir.
        var oldName = appDir + ".old-" + SanitizeVersion(oldVersion);
        var oldDir = oldName;
        // If that name is taken, the suffixes -2, -3 and so on are tried until a free name is
        // found, stopping at -49.
        for (var n = 2; exists(oldDir) && n < 50; n++)
        {
            oldDir = oldName + "-" + n.ToString(CultureInfo.InvariantCulture);
        }
        // Both start paths name the same file, appDir\TER.exe: after the forward copy it is the
        // new Core, and after a rollback it is the restored old one.
        var exeOld = Path.Combine(appDir, ExeName);
        var exeNew = Path.Combine(appDir, ExeName);
        // Forward is rename, copy, start, and Rollback is delete of the partial appDir, rename
        // back, start; Run and Rollback read these lists by index, so their order is part of the
        // contract.
        return new GalvimexApplyPlan(
            oldDir,
            [
                new(GalvimexApplyStepKind.Rename, appDir, oldDir),
                new(GalvimexApplyStepKind.Copy, sourceDir, appDir),
                new(GalvimexApplyStepKind.Start, exeOld),
            ],
            [
                new(GalvimexApplyStepKind.Delete, appDir),
                new(GalvimexApplyStepKind.Rename, oldDir, appDir),
                new(GalvimexApplyStepKind.Start, exeNew),
            ],
            new(GalvimexApplyStepKind.Start, exeNew));
    }

    /// True only for our own leftover folders.
    public static bool IsOldDirName(string appDirName, string candidate) =>
        candidate.StartsWith(appDirName + ".old-", StringComparison.OrdinalIgnoreCase);

    /// A folder rename/copy can fail while files are still locked; retry a bit.
    private static bool Retry(IGalvimexApplyFs fs, Action action)
    {
        // Any exception counts as a failed attempt, and the delay also follows the last failure
        // before false is returned.
        for (var i = 0; i < Retries; i++)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception)
            {
                fs.Sleep(RetryDelay);
            }
        }
        return false;
    }

    private static void TryStart(IGalvimexApplyFs fs, GalvimexApplyStep step)
    {
        try
        {
            // A failed start is ignored, so the caller's result code still describes the state of
            // the folders.
            fs.Start(step.From);
        }
        catch (Exception)
        {
        }
    }

    private static GalvimexApplyResult Rollback(IGalvimexApplyFs fs, GalvimexApplyPlan plan)
    {
        // BuildPlan puts the delete of appDir at index 0 and the rename back at index 1.
        var delNew = plan.Rollback[0];
        var renBack = plan.Rollback[1];
        // A missing appDir skips the delete. If the delete keeps failing, the rename back is never
        // tried, because Directory.Move cannot move onto an existing folder.
        var ok = (!fs.Exists(delNew.From) || Retry(fs, () => fs.DeleteTree(delNew.From)))
                 && Retry(fs, () => fs.Rename(renBack.From, renBack.To));
        if (!ok)
        {
            return GalvimexApplyResult.RollbackFailed; // old folder still in place with a .old- name
        }
        TryStart(fs, plan.StartOld);
        return GalvimexApplyResult.RolledBack;
    }

    /// The swap itself, against an injected disk. Everything the Windows-only
    /// file starts with is decided here and is testable on Linux.
    public static GalvimexApplyResult Run(IGalvimexApplyFs fs, GalvimexApplyArgs a, string sourceDir, string oldVersion,
        Func<IDisposable?>? enterReplacement = null)
    {
        // This is false only when a process with the Core's name still holds the old pid after the
        // 60-second wait.
        if (!fs.WaitForExit(a.OldPid, WaitOldExit))
        {
            TryStart(fs, new GalvimexApplyStep(GalvimexApplyStepKind.Start, Path.Combine(a.AppDir, ExeName)));
            return GalvimexApplyResult.OldStillRunning; // the old Core is still running: leave it be
        }

        // A replacement window is opened around the swap.
        using var replacement = enterReplacement?.Invoke();
        // The handle lives until Run returns, so it also covers the rollback and the start.
        // Without a gate function no handle is needed and the swap goes ahead.
        if (enterReplacement != null && replacement == null)
        {
            return GalvimexApplyResult.Failed; // the window could not be entered: keep the old Core
        }

        // Both the staged Core and the installed one must contain TER.exe; if either is missing,
        // nothing on disk has changed yet.
        if (!fs.Exists(Path.Combine(sourceDir, ExeName)) || !fs.Exists(Path.Combine(a.AppDir, ExeName)))
        {
            return GalvimexApplyResult.BadSource;
        }

        // The aside name is chosen from what exists right now, so a leftover .old- folder from an
        // earlier update gets a numbered sibling instead of a rename collision.
        var plan = BuildPlan(a.AppDir, sourceDir, oldVersion, fs.Exists);
        var rename = plan.Forward[0];
        var copy = plan.Forward[1];
        var start = plan.Forward[2];

        // Retried because files of the exiting Core can stay locked for a short time after it
        // exits.
        if (!Retry(fs, () => fs.Rename(rename.From, rename.To)))
        {
            TryStart(fs, plan.StartOld); // the old files are untouched and still usable
            return GalvimexApplyResult.RenameFailed;
        }

        try
        {
            // CopyTree creates appDir afresh, because the rename has moved the original away.
            fs.CopyTree(copy.From, copy.To);
            if (!fs.Exists(start.From))
            {
                throw new IOException("new exe missing after copy");
            }
            // Comparing file counts catches a copy that stopped partway without throwing; files
            // with equal counts are not compared by content.
            if (fs.CountFiles(copy.To) != fs.CountFiles(copy.From))
            {
                throw new IOException("copy incomplete");
            }
            // A failure to start the new Core also rolls back, so Ok means the new process was
            // launched.
            fs.Start(start.From);
        }
        catch (Exception)
        {
            return Rollback(fs, plan);
        }
        return GalvimexApplyResult.Ok;
    }

    // ------------------------------------------------------------------
    // THE IN-PROCESS SIDE (Windows)
    //
    // These run inside the normal app and touch the disk, the clock and
    // Process.Start.
    // ------------------------------------------------------------------

    /// True while a Core update is being installed and the folders belong to the update helper.
    private static int _updateInProgress;
    /// <summary>
    /// An int accessed through Volatile, because StageFromZip sets it while the housekeeping task
    /// reads it on a thread-pool thread; the value 1 means set.
    /// </summary>
    public static bool UpdateInProgress => Volatile.Read(ref _updateInProgress) == 1;
    public static void MarkUpdateStarted() => Volatile.Write(ref _updateInProgress, 1);
    /// <summary>
    /// Clears the flag, so the next cleanup may remove staged images again.
    /// </summary>
    public static void MarkUpdateAborted()
    {
        Volatile.Write(ref _updateInProgress, 0);
    }

    /// Leftovers only count once they are clearly not part of a live update: nothing
    /// may be deleted on a wall-clock reading that has already moved backwards.
    public static readonly TimeSpan StaleUpdateDirAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// With the 10-minute window, a folder last written at 12:00 is kept at 12:05 and removed at
    /// 12:11; a clock set back gives a negative age, so the folder is kept.
    /// </summary>
    public static bool IsStaleUpdateDir(DateTime lastWriteUtc, DateTime nowUtc) =>
        nowUtc - lastWriteUtc > StaleUpdateDirAge;

    /// Where the update images live, in the per-user local application data folder.
    public static string UpdateRoot()
    {
        // The helper's own folder must lie under this root, or IsAllowedApply rejects the apply
        // request.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalviMex", "update");
    }

    private static string ResultFile()
    {
        // The file sits in the parent of the update root, so deleting an empty update root leaves
        // it in place.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalviMex", "update-result.txt");
    }

    /// Directory the helper will replace, or null when this is not the normal packaged app.
    public static string? CurrentAppDir()
    {
        var exe = Environment.ProcessPath;
        // Any other executable name, or a missing process path, gives null, so no install folder
        // is assumed.
        if (exe.IsNullOrEmpty() || !string.Equals(Path.GetFileName(exe), ExeName, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return Path.GetDirectoryName(exe);
    }

    /// Verifies the names, unpacks the archive into <c>&lt;root&gt;/&lt;version&gt;</c>
    /// and returns the directory that holds TER.exe, or null.
    public static string? StageFromZip(string zipPath, string version, string updateRoot, string? expectedSha256 = null)
    {
        // Set before any disk work, so a cleanup running meanwhile skips the update root.
        MarkUpdateStarted();
        try
        {
            // An earlier staging of the same version is removed first, so its files cannot mix
            // into the new image.
            var dest = Path.Combine(updateRoot, SanitizeVersion(version));
            if (Directory.Exists(dest))
            {
                Directory.Delete(dest, recursive: true);
            }
            GalvimexUpdater.PrivateDir(updateRoot);
            Directory.CreateDirectory(dest);

            using var z = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The hash covers the stream opened here, which stays open with FileShare.Read, so the
            // bytes checked are the bytes unpacked; Convert.ToHexString gives upper case, hence
            // the case-insensitive compare.
            if (expectedSha256 != null)
            {
                var got = Convert.ToHexString(SHA256.HashData(z));
                if (!string.Equals(got, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Logging.SaveLog(_tag + ": the update archive changed after it was verified; refusing to unpack it");
                    return null;
                }
                // Hashing read the stream to its end, so it is rewound before ZipArchive reads it.
                z.Position = 0;
            }
            using var zip = new ZipArchive(z, ZipArchiveMode.Read);
            if (zip.Entries.Count > MaxEntries)
            {
                return null;
            }
            // Every entry name is scanned before anything is written, so an archive without
            // TER.exe leaves only the empty version folder.
            var prefix = FindAppRootPrefix(zip.Entries.Select(e => e.FullName));
            if (prefix == null)
            {
                Logging.SaveLog(_tag + ": no " + ExeName + " in the update archive");
                return null;
            }

            long total = 0;
            foreach (var entry in zip.Entries)
            {
                // One unsafe name aborts the whole unpack; files already written stay in dest
                // until a later cleanup removes the stale folder.
                var target = SafeTarget(dest, entry.FullName);
                if (target == null)
                {
                    Logging.SaveLog(_tag + ": unsafe path in the update archive, aborted");
                    return null;
                }
                // Entries whose names end in a separator are directory entries with no data.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var src = entry.Open();
                using var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
                // The running total spans all entries, so the cap limits the whole unpacked image;
                // it is checked before each write, so a buffer that crosses the limit is never
                // written.
                var buf = new byte[81920];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    total += n;
                    if (total > MaxTotalBytes)
                    {
                        Logging.SaveLog(_tag + ": update archive too big when unpacked");
                        return null;
                    }
                    dst.Write(buf, 0, n);
                }
            }
            // With the prefix "pkg/" the staged image is dest\pkg; with an empty prefix it is dest
            // itself.
            var staged = prefix.Length == 0 ? dest : Path.Combine(dest, prefix.TrimEnd('/'));
            return File.Exists(Path.Combine(staged, ExeName)) ? staged : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only I/O, access and malformed-archive errors turn into null; any other exception
            // reaches the caller.
            Logging.SaveLog(_tag + ": unpack failed (" + ex.GetType().Name + ")");
            return null;
        }
    }

    /// Starts the new Core as a helper. The new Core is also the helper, so an
    /// updated client always owns the really new updater.
    public static bool StartApplyHelper(string newAppDir, string appDir)
    {
        try
        {
            // The staged TER.exe runs from its own folder, which the helper later uses as the copy
            // source. ArgumentList passes each value as one argument, so an app path with spaces
            // arrives intact, and the pid is this process, the one the helper waits for.
            var psi = new ProcessStartInfo(Path.Combine(newAppDir, ExeName))
            {
                UseShellExecute = false,
                WorkingDirectory = newAppDir,
                ArgumentList = { ApplyFlag, appDir, Environment.ProcessId.ToString(CultureInfo.InvariantCulture) },
            };
            using var p = Process.Start(psi);
            // True only means the process was launched; the helper's outcome is known only from
            // the result file on a later start.
            return p != null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Logging.SaveLog(_tag + ": helper start failed (" + ex.GetType().Name + ")");
            return false;
        }
    }

    /// Core-side entry point; returns true when the process must exit.
    public static bool TryRunFromArgs(string[] args)
    {
        // False lets normal startup continue; true means this process acted as the helper and must
        // exit.
        if (!OperatingSystem.IsWindows() || !IsApplyMode(args))
        {
            return false;
        }

        var result = GalvimexApplyResult.BadArguments;
        try
        {
            result = GalvimexApplyResult.Failed;
            var parsed = ParseApplyArgs(args);
            // The helper's own folder is the staged image and becomes Run's copy source.
            var own = Path.GetDirectoryName(Environment.ProcessPath);
            if (parsed == null || own == null || !IsAllowedApply(parsed, own, UpdateRoot()))
            {
                result = GalvimexApplyResult.BadArguments;
            }
            else
            {
                string oldVersion;
                try
                {
                    // The old version only names the aside folder; a missing version string or an
                    // unreadable file falls back to "prev".
                    oldVersion = FileVersionInfo.GetVersionInfo(Path.Combine(parsed.AppDir, ExeName))
                        .ProductVersion ?? "prev";
                }
                catch (Exception ex) when (ex is IOException or ArgumentException)
                {
                    oldVersion = "prev";
                }
                // Run receives the real disk backend and the install gate's TryEnterUpdate as its
                // replacement-window function.
                result = Run(new GalvimexWinApplyFs(), parsed, own, oldVersion, GalvimexWinInstallGate.TryEnterUpdate);
            }
        }
        catch (Exception)
        {
            result = GalvimexApplyResult.Failed; // helper must not throw to the user
        }

        try
        {
            // The outcome is written even for rejected arguments; a failed write is ignored and
            // only loses the log line on the next start.
            Directory.CreateDirectory(Path.GetDirectoryName(ResultFile())!);
            File.WriteAllText(ResultFile(), result.ToString());
        }
        catch (Exception)
        {
        }
        // Always true in apply mode, so the helper exits after one attempt whatever the result.
        return true;
    }

    /// Runs a little after the Core is up.
    public static void AfterStartHousekeeping()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        // Fire-and-forget on the thread pool; exceptions are logged inside because nothing awaits
        // the task.
        _ = Task.Run(async () =>
        {
            try
            {
                var resultFile = ResultFile();
                if (File.Exists(resultFile))
                {
                    // The result file is read and then deleted, so each helper outcome is logged
                    // only once.
                    Logging.SaveLog(_tag + ": last update helper result = " + File.ReadAllText(resultFile).Trim());
                    File.Delete(resultFile);
                }
                await Task.Delay(TimeSpan.FromSeconds(30));
                CleanupLeftovers(CurrentAppDir(), UpdateRoot(), Environment.ProcessPath);
            }
            catch (Exception ex)
            {
                Logging.SaveLog(_tag + ": housekeeping failed (" + ex.GetType().Name + ")");
            }
        });
    }

    /// Removes the old folder and finished update images. Best-effort.
    public static void CleanupLeftovers(string? appDir, string updateRoot, string? runningExe)
    {
        // Reads the clock and the in-progress flag here, so the overload below can be driven with
        // fixed values.
        CleanupLeftovers(appDir, updateRoot, runningExe, DateTime.UtcNow, UpdateInProgress);
    }

    /// The real decision logic; everything needed is passed in.
    public static void CleanupLeftovers(string? appDir, string updateRoot, string? runningExe,
        DateTime nowUtc, bool updateInProgress)
    {
        // Old-folder removal needs only the app directory and runs even while an update is in
        // progress; a null app directory skips it.
        if (!appDir.IsNullOrEmpty())
        {
            var dir = Path.GetFullPath(appDir).TrimEnd('/', '\\');
            var parent = Path.GetDirectoryName(dir);
            var name = Path.GetFileName(dir);
            if (parent != null && Directory.Exists(parent))
            {
                // Only siblings named after the app folder plus ".old-" match: for C:\TER that
                // means C:\TER.old-2.1.0 and C:\TER.old-2.1.0-2, never C:\TER itself.
                foreach (var old in Directory.EnumerateDirectories(parent).Where(d => IsOldDirName(name, Path.GetFileName(d))))
                {
                    TryDeleteTree(old);
                }
            }
        }

        // Staged images are left alone during an update, and also when this process runs from
        // inside the update root, as the helper does.
        if (updateInProgress || !Directory.Exists(updateRoot)
            || (!runningExe.IsNullOrEmpty() && IsInside(updateRoot, runningExe)))
        {
            return;
        }
        foreach (var dir in Directory.EnumerateDirectories(updateRoot))
        {
            var last = Directory.GetLastWriteTimeUtc(dir);
            if (IsStaleUpdateDir(last, nowUtc)) // never delete an update that may still be in its very first moments
            {
                TryDeleteTree(dir);
            }
        }
        // The root is removed only once nothing is left in it, including folders still too new to
        // delete.
        if (!Directory.EnumerateFileSystemEntries(updateRoot).Any())
        {
            TryDeleteTree(updateRoot);
        }
    }

    private static void TryDeleteTree(string dir)
    {
        try
        {
            // Only I/O and access errors are swallowed; a folder still in use stays for the next
            // start.
            Directory.Delete(dir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
