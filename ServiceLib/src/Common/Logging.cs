namespace ServiceLib.Common;

/// <summary>
/// The app log: one file a day in the log folder.
/// </summary>
public static partial class Logging
{
    private static readonly object _lock = new();

    public static void SaveLog(string strContent)
    {
        Write("INFO", strContent);
    }

    public static void SaveLog(string strTitle, Exception ex)
    {
        Write("ERROR", $"{strTitle}: {ex}");
    }

    /// <summary>
    /// The velocore log sink: its own file beside the app log.
    /// </summary>
    public static void WriteVeloLog(string strContent)
    {
        Append(Utils.GetLogPath($"velocore-{DateTime.Now:yyyy-MM-dd}.txt"), strContent);
    }

    private static void Write(string level, string text)
    {
        Append(Utils.GetLogPath($"{DateTime.Now:yyyy-MM-dd}.txt"), $"{DateTime.Now:HH:mm:ss.fff} {level} {text}");
    }

    private static void Append(string file, string line)
    {
        try
        {
            lock (_lock)
            {
                File.AppendAllText(file, line + Environment.NewLine);
            }
        }
        catch
        {
            // A log that cannot be written must not break the caller.
        }
    }
}
