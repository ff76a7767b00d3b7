/*
 * Runs a TCP ping and a real-connection probe concurrently, and each probe writes only its own
 * captured locals. Each probe's evidence goes to progress as soon as that probe finishes. The
 * combined result is returned after both are done. A probe's exception becomes an error code only
 * while the token is not cancelled; after cancellation, exceptions propagate.
 */
using System.Linq;

namespace ServiceLib.TeltaRen;

/// <summary>
/// 测试链接和 TCP Ping 各自归因；两项检测相互独立，
/// 其中一项超时时不能取消另一项，否则页面会把全局超时误读成两个连接都失败。
/// </summary>
public static class TeltaRenConnectionChecks
{
    public static async Task<TeltaRenConnectionCheckResult> RunAsync(
        Func<CancellationToken, Task<int?>> tcp,
        Func<CancellationToken, Task<int>> real,
        Func<TeltaRenDiagnosticCheck, Task> progress,
        CancellationToken token)
    {
        int? tcpDelay = null;
        // If the real probe throws, realDelay keeps -1, which counts as not passed.
        var realDelay = -1;
        var tcpError = string.Empty;
        var realError = string.Empty;
        token.ThrowIfCancellationRequested();
        // Both local functions start before the await, so they run together, and a caught failure
        // in one never stops the other.
        await Task.WhenAll(CheckTcpAsync(), CheckRealAsync());
        token.ThrowIfCancellationRequested();
        return new(tcpDelay, realDelay, tcpError, realError);

        async Task CheckTcpAsync()
        {
            try { tcpDelay = await tcp(token); }
            catch (Exception failure) when (!token.IsCancellationRequested) { tcpError = TeltaRenDiagnosticProbes.ErrorCode(failure); }
            // If the token is cancelled after a probe has returned normally, this line throws and
            // that probe's progress is never reported.
            token.ThrowIfCancellationRequested();
            // A throwaway result with real delay -1 is built only to take its TCP entry.
            await progress(new TeltaRenConnectionCheckResult(tcpDelay, -1, tcpError).ToEvidence().First());
        }

        async Task CheckRealAsync()
        {
            try { realDelay = await real(token); }
            catch (Exception failure) when (!token.IsCancellationRequested) { realError = TeltaRenDiagnosticProbes.ErrorCode(failure); }
            token.ThrowIfCancellationRequested();
            // The null TCP delay in this throwaway result is harmless, because only its last
            // entry, the real one, is used.
            await progress(new TeltaRenConnectionCheckResult(null, realDelay, "", realError).ToEvidence().Last());
        }
    }
}
