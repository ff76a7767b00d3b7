/*
 * Lifts the current process to Normal priority on Windows when it runs at Idle or Below normal.
 * RaiseTo holds the decision as a pure function, and EnsureNormal applies it and logs the change.
 */
using System.Diagnostics;

namespace ServiceLib;

/// <summary>
/// Keeps Gardarex's own process from running below normal priority.
/// </summary>
public static class GardarexProcessPriority
{
    /// <summary>
    /// Normal priority for a process at Idle or Below normal; null when no change is needed.
    /// </summary>
    public static ProcessPriorityClass? RaiseTo(ProcessPriorityClass current) =>
        current is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal
            ? ProcessPriorityClass.Normal
            : null;

    /// <summary>Raises the process out of the background, where "Run at logon" leaves it. A no-op when it is already at Normal or above.</summary>
    public static void EnsureNormal()
    {
        // On other systems the priority is never read or changed.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            var current = process.PriorityClass;
            if (RaiseTo(current) is not { } raised)
            {
                return;
            }

            // Setting the class can throw, for example when access is denied; the catch logs it
            // and the process keeps its old priority.
            process.PriorityClass = raised;
            Logging.SaveLog($"Gardarex: the priority was {current}, now {raised}");
        }
        catch (Exception ex)
        {
            Logging.SaveLog(nameof(GardarexProcessPriority), ex);
        }
    }
}
