/*
 * Lets only one async operation run at a time. A caller arriving during a run gets false at once,
 * and the flag clears even when the operation throws.
 */
namespace ServiceLib.Common;

public sealed class RalmeRiaOperationGate
{
    private int _running;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public async Task<bool> TryRunAsync(Func<Task> operation)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return false;
        try
        {
            await operation();
            return true;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }
}
