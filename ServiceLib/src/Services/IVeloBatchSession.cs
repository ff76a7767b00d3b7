/*
 * A contract for an async-disposable session that exposes a control client, maps index ids to
 * outbound names, measures batch delays, and runs diagnostics with progress callbacks.
 */
using System.Text.Json.Nodes;

namespace ServiceLib.Services;

public interface IVeloBatchSession : IAsyncDisposable
{
    bool SharesMainProcess { get; }
    VeloCtlClient Ctl { get; }
    string GetOutboundName(string indexId);
    Task<JsonObject> MeasureBatchDelaysAsync(Action<string,int> progress, CancellationToken token);
    Task<JsonObject> DiagnoseAsync(string outbound, string test, string url, int durationMs,
        Action<JsonObject> progress, CancellationToken token, Action<JsonObject>? log = null);
}
