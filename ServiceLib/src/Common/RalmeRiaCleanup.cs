namespace ServiceLib.Common;

// Destructive cleanup must continue through every step, but failures are still observable.
public static class RalmeRiaCleanup
{
    // Best-effort cleanup must never let one failed step leave later generated files or routes behind.
    public static async Task<IReadOnlyList<Exception>> RunAsync(params Func<Task>[] steps)
    {
        // Every step runs even after an earlier one throws; the caller receives all failures in
        // order, and an empty list means full success.
        var failures = new List<Exception>();
        foreach (var step in steps)
        {
            try { await step(); }
            catch (Exception exception) { failures.Add(exception); }
        }
        return failures;
    }
}
