/*
 * Tests the diagnostic building blocks directly, without a server. The cases cover when a system
 * proxy counts as set by the client, how exceptions map to error codes and messages, and which
 * failure the analysis reports first. The outbox tests use a temporary folder and check that
 * batches resume after a refused send and are never sent twice.
 */
using System.ComponentModel;
using ServiceLib.TorlaVik;

namespace ServiceLib.Tests.TorlaVik;

/// <summary>The rules the diagnostics rest on: proxy ownership, error codes and their wording, cause order, the resumable outbox.</summary>
public sealed class TorlaVikDiagnosticRuleTests
{
    [Fact]
    public void ProxyOwnershipNeedsEveryEndpointOnARememberedPortAndNoScript()
    {
        var ownership = new TorlaVikProxyOwnership();
        ownership.Remember(10808);

        // A proxy counts as owned only when it is enabled (flag 1), every endpoint, with or
        // without a scheme prefix, uses a remembered port, and no PAC script is set.
        Assert.True(ownership.Matches(1, "http=127.0.0.1:10808;https=127.0.0.1:10808", ""));
        Assert.True(ownership.Matches(1, "127.0.0.1:10808", ""));
        Assert.False(ownership.Matches(1, "http=127.0.0.1:10808;socks=127.0.0.1:7890", ""));
        Assert.False(ownership.Matches(1, "127.0.0.1:10808", "http://pac.test/proxy.pac"));
        Assert.False(ownership.Matches(0, "127.0.0.1:10808", ""));
        Assert.False(ownership.Matches(1, "not a proxy", ""));
    }

    [Fact]
    public void ErrorCodesAreExplainedAndTheApiFailureComesFirst()
    {
        Assert.Equal("WIN32_5", TorlaVikDiagnosticProbes.ErrorCode(new Win32Exception(5)));
        Assert.Equal("CORE_PROCESS_TIMEOUT", TorlaVikDiagnosticProbes.ErrorCode(new AggregateException(new TimeoutException("CORE_PROCESS_TIMEOUT"))));
        Assert.Contains("错误 5", TorlaVikDiagnosticAnalysis.SafeMessage(new("core_executable", "fail", "WIN32_5", "核心文件", "")));
        // For a passing core check, the message is built from the version number in the detail
        // text.
        Assert.Equal("核心执行检查通过；版本 4.34.0", TorlaVikDiagnosticAnalysis.SafeMessage(new("core_executable", "pass", "OK", "核心文件", "V2Ray 4.34.0 (user)")));

        var result = new TorlaVikDiagnosticResult();
        result.Checks.Add(new("socks", "fail", "LOCAL_PROXY_NOT_LISTENING", "本地代理", "未监听"));
        Assert.Equal("LOCAL_PROXY_NOT_LISTENING", TorlaVikDiagnosticAnalysis.Analyze(result).Code);
        result.Checks.AddRange(TorlaVikApiFailure.CreateDiagnostic(new TorlaVikApiRequestException("API_TIMEOUT", "超时").Response).Checks);
        // An API failure added later outranks the local proxy failure as the reported cause.
        Assert.Equal("API_TIMEOUT", TorlaVikDiagnosticAnalysis.Analyze(result).Code);
        // Each generated event stays within 3800 characters.
        Assert.All(TorlaVikDiagnosticAnalysis.CreateEvents(result), e => Assert.True(e.Length <= 3800));
    }

    [Fact]
    public async Task OutboxResumesAfterARefusedEventAndSendsEachEventOnce()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tv-outbox-" + Guid.NewGuid().ToString("N"));
        var outbox = new TorlaVikDiagnosticOutbox(dir);
        // An id with a path segment is rejected before anything is written.
        await Assert.ThrowsAsync<ArgumentException>(() => outbox.EnqueueAsync("me", "../bad", ["x"]));
        await outbox.EnqueueAsync("me", "report-1", ["a", "b"]);
        var sent = new List<string>();
        var refuse = true;
        Task<bool> Send(string evt, CancellationToken _)
        {
            if (evt == "b" && refuse) return Task.FromResult(false);
            sent.Add(evt);
            return Task.FromResult(true);
        }

        // "a" is sent and "b" is refused, so the flush reports failure. A flush under another
        // owner cannot deliver this batch either.
        Assert.False(await outbox.FlushAsync("me", "report-1", Send, CancellationToken.None));
        Assert.False(await outbox.FlushAsync("someone-else", "report-1", Send, CancellationToken.None));
        refuse = false;
        // The retry sends only "b", so each event arrives exactly once and the delivered batch's
        // files are removed.
        Assert.True(await outbox.FlushAsync("me", "report-1", Send, CancellationToken.None));
        Assert.Equal(["a", "b"], sent);
        Assert.Empty(Directory.GetFiles(dir));
        // Flushing a batch that is already delivered or gone still reports success.
        Assert.True(await outbox.FlushAsync("me", "report-1", Send, CancellationToken.None));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task OutboxDoesNotResendABatchEnqueuedAgainAfterDelivery()
    {
        var dir = Path.Combine(Path.GetTempPath(), "tv-outbox-" + Guid.NewGuid().ToString("N"));
        var outbox = new TorlaVikDiagnosticOutbox(dir);
        var sent = new List<string>();
        Task<bool> Send(string evt, CancellationToken _) { sent.Add(evt); return Task.FromResult(true); }
        await outbox.EnqueueAsync("me", "report-2", ["a"]);
        Assert.True(await outbox.FlushAsync("me", "report-2", Send, CancellationToken.None));

        await outbox.EnqueueAsync("me", "report-2", ["a"]);
        // After the same id is enqueued again, a flush with no report id reports success and does
        // not send "a" a second time.
        Assert.True(await outbox.FlushAsync("me", null, Send, CancellationToken.None));
        Assert.Equal(["a"], sent);
        Directory.Delete(dir, true);
    }
}
