namespace ServiceLib.Common;

public static partial class ProcUtils
{
    private static readonly string _tag = "ProcUtils";

    /// <summary>
    /// Starts a program, or opens a URL or file with the system's handler; the process id, or
    /// null when nothing started.
    /// </summary>
    public static int? ProcessStart(string fileName, string arguments = "", string dir = "")
    {
        try
        {
            if (fileName.IsNullOrEmpty())
            {
                return null;
            }
            var info = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = dir,
                UseShellExecute = true,
            };
            using var proc = Process.Start(info);
            return proc?.Id;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return null;
        }
    }

    /// <summary>
    /// Starts this app again elevated ("runas" on Windows); true when the new process started.
    /// </summary>
    public static bool RebootAsAdmin(bool blAdmin = true)
    {
        try
        {
            var info = new ProcessStartInfo
            {
                UseShellExecute = true,
                Arguments = Global.RebootAs,
                WorkingDirectory = Utils.StartupPath(),
                FileName = Utils.GetExePath(),
                Verb = blAdmin && Utils.IsWindows() ? "runas" : string.Empty,
            };
            using var proc = Process.Start(info);
            return proc is not null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog(_tag, ex);
            return false;
        }
    }
}
