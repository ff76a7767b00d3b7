namespace ServiceLib.TeltaRen;

public static class TeltaRenConnectionTransition
{
    public static async Task ApplyAsync(Func<Task> apply, Func<Task<string>> cleanup, Func<Task> rollback)
    {
        try
        {
            await apply();
        }
        catch (Exception failure)
        {
            // core-switch 过程中新核心会自动拉起。失败或取消都必须先把新核心归零，
            // 再重建旧核心返回处的路由及其 DNS；DNS 缺失会把本机阻断变成全网断网。
            var cleanupResult = await cleanup();
            try
            {
                await rollback();
            }
            catch (Exception rollbackFailure)
            {
                // rollback 自己也会短时间拉起新核心。必须在异常离开前再次归零，防止残留进程、端口和路由。
                cleanupResult = await cleanup();
                throw new InvalidOperationException($"切换失败且旧模式恢复失败（{TeltaRenDiagnosticProbes.ErrorCode(rollbackFailure)}）。{cleanupResult}", failure);
            }
            // Cancellation, like a failure, cleans up and restores the old mode, then rethrows as itself.
            if (failure is OperationCanceledException) throw;
            // The original failure stays as the inner exception whether or not the rollback
            // succeeds.
            throw new InvalidOperationException($"切换失败，已恢复旧模式的核心。{cleanupResult}", failure);
        }
    }
}
