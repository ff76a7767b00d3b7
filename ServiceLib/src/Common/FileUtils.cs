/*
 * Each archive method creates its target folder first and replaces files already there, while
 * CopyDirectory replaces them only when overwrite is set. ZipExtractToFile and CopyDirectory skip
 * a file when its name contains ignoredName, compared case-insensitively.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace ServiceLib.Common;

/// <summary>Unpacks downloaded core archives (tar.gz, gz, zip) and copies folders.</summary>
public static class FileUtils
{
    /// <summary>Extracts a .tar.gz archive into toPath, overwriting files already there.</summary>
    public static void DecompressTarFile(string fileName, string toPath)
    {
        Directory.CreateDirectory(toPath);
        using var file = File.OpenRead(fileName);
        using var gzip = new GZipStream(file, CompressionMode.Decompress);
        // The gzip stream feeds the tar reader directly, so the archive is unpacked in one pass
        // with no intermediate .tar file on disk.
        TarFile.ExtractToDirectory(gzip, toPath, overwriteFiles: true);
    }

    /// <summary>Unzips a single-file .gz into toPath as toName (".exe" added on Windows), marked executable elsewhere.</summary>
    public static void DecompressFile(string fileName, string toPath, string? toName)
    {
        Directory.CreateDirectory(toPath);
        // Without toName the output keeps the archive's name minus its last extension, so
        // "core.gz" becomes "core".
        var name = toName.IsNotEmpty() ? Utils.GetExeName(toName!) : Path.GetFileNameWithoutExtension(fileName);
        var target = Path.Combine(toPath, name);
        // The using block closes the output before the mode change below, so the permissions are
        // set on a finished, closed file.
        using (var source = new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress))
        using (var output = File.Create(target))
        {
            source.CopyTo(output);
        }
        if (!OperatingSystem.IsWindows())
        {
            // Adds execute for owner, group and others on top of the current mode bits, leaving
            // the read and write bits as they were.
            File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        }
    }

    /// <summary>Extracts every file of a zip into toPath; entries whose name contains ignoredName are skipped.</summary>
    public static void ZipExtractToFile(string fileName, string toPath, string? ignoredName)
    {
        using var archive = ZipFile.OpenRead(fileName);
        var root = Path.GetFullPath(toPath);
        foreach (var entry in archive.Entries)
        {
            // An entry with an empty Name is a folder entry; folders are made from the file paths
            // below instead.
            if (entry.Name.Length == 0 || (ignoredName.IsNotEmpty() && entry.Name.Contains(ignoredName!, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Resolving the full path drops names that climb out with "..": with root "/tmp/core",
            // the entry "../x" resolves to "/tmp/x", fails the prefix test and is skipped.
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!target.StartsWith(root, StringComparison.Ordinal))
            {
                continue;
            }
            // A zip need not list folder entries before their files, so each file's folder is
            // created here.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, true);
        }
    }

    /// <summary>Copies sourceDir's files into destinationDir (subfolders too when recursive); names containing ignoredName are skipped.</summary>
    public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive, bool overwrite, string? ignoredName)
    {
        var dir = new DirectoryInfo(sourceDir);
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(sourceDir);
        }
        Directory.CreateDirectory(destinationDir);
        foreach (var file in dir.GetFiles())
        {
            if (ignoredName.IsNotEmpty() && file.Name.Contains(ignoredName!, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var target = Path.Combine(destinationDir, file.Name);
            // With overwrite false an existing target is kept as it is; with true it is replaced.
            if (overwrite || !File.Exists(target))
            {
                file.CopyTo(target, true);
            }
        }
        if (recursive)
        {
            foreach (var sub in dir.GetDirectories())
            {
                // Subfolders get the same flags, and ignoredName is tested only against file
                // names, never folder names.
                CopyDirectory(sub.FullName, Path.Combine(destinationDir, sub.Name), true, overwrite, ignoredName);
            }
        }
    }
}
