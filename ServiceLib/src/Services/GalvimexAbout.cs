/*
 * Finds what the About screen links to from files placed beside the application. SourceUrl reads
 * the bundled source-code address and falls back to a constant, and LicensesPath returns the
 * notice file's path only if that file exists.
 */
namespace ServiceLib.Services;

using System;
using System.IO;

/// <summary>
/// «О приложении» → «Лицензии и исходный код».
/// </summary>
public static class GalvimexAbout
{
    /// <summary>Заглушка, которая возвращается, если файла с адресом исходного кода нет.</summary>
    public const string PlaceholderSourceUrl = "https://github.com/REPLACE-ME/galvimex-desktop";

    /// <summary>
    /// Readable at the app base directory (see <see cref="LicensesPath"/>).
    /// </summary>
    public const string SourceUrlFile = "ter-source-url.txt";

    public const string LicensesFile = "THIRD-PARTY-NOTICES.txt";

    public static string SourceUrl()
    {
        try
        {
            // The file is read on every call and not cached; surrounding whitespace and newlines
            // are trimmed before the check.
            var bundled = Path.Combine(AppContext.BaseDirectory, SourceUrlFile);
            if (File.Exists(bundled))
            {
                var u = File.ReadAllText(bundled).Trim();
                if (GalvimexUpdateManifest.IsSafeDownloadUrl(u))
                {
                    return u;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Reached when the file is missing or rejected by IsSafeDownloadUrl, and also after I/O or
        // access errors, which are caught here rather than propagated.
        return PlaceholderSourceUrl;
    }

    /// <summary>
    /// Ordinal substring test that is true for the constant SourceUrl falls back to, letting
    /// callers tell when no bundled address was used.
    /// </summary>
    public static bool IsPlaceholder(string url) => url.Contains("REPLACE-ME", StringComparison.Ordinal);

    /// <summary>Полный путь до файла, или null, если файла нет.</summary>
    public static string? LicensesPath()
    {
        var p = Path.Combine(AppContext.BaseDirectory, LicensesFile);
        return File.Exists(p) ? p : null;
    }
}
