/*
 * Classifies API and connection failures into string codes with user-facing messages and gathers
 * them into diagnostic results. TorlaVikApiTransport sends a request and retries once against an
 * alternate URI. It does so only when CanRetryBeforeHttpSend judges that the failure happened
 * while the connection was being set up. TorlaVikConnectionChecks runs probes concurrently and
 * hands each check to a callback as it finishes. TorlaVikConnectionFailure walks an exception
 * graph into a report and can add a hash snapshot of a file, while TorlaVikAtomicStateFile writes
 * content through a temporary file that then replaces the target.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace ServiceLib.TorlaVik
{
    public sealed record TorlaVikApiFailure(string Code, string Message)
    {
        /// <summary>
        /// Builds a single failing check from an API response. Its code comes from
        /// NetworkErrorCode, and its detail joins the message with the request id.
        /// </summary>
        public static TorlaVikDiagnosticResult CreateDiagnostic(TorlaVikApiResponse response) => new()
        {
            Summary = "本次连接在后台接口阶段失败，未进入本次核心启动。",
            Checks =
            {
                new("connection_api", "fail", response.NetworkErrorCode, "节点连接接口",
                    response.Msg + "；请求编号 " + response.RequestId + "。此项不是代理节点测速结果。")
            }
        };

        public static TorlaVikApiFailure Classify(Exception exception)
        {
            // Flattens the InnerException chain from outermost to innermost. Siblings inside an
            // AggregateException beyond its InnerException are not visited here.
            List<Exception> chain = [];
            for (Exception? current = exception; current != null; current = current.InnerException)
                chain.Add(current);

            // A socket error anywhere in the chain takes priority over every other rule, and the
            // outermost SocketException decides the code. Unlisted codes embed the enum name, e.g.
            // SocketError.Shutdown gives "API_SOCKET_Shutdown".
            if (chain.OfType<SocketException>().FirstOrDefault() is { } socket)
                return socket.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain =>
                        new("API_DNS_FAILED", "无法解析接口域名，请检查网络或 DNS 后重试"),
                    SocketError.ConnectionRefused =>
                        new("API_CONNECTION_REFUSED", "接口连接被拒绝，请稍后重试或切换网络"),
                    SocketError.NetworkUnreachable or SocketError.HostUnreachable =>
                        new("API_NETWORK_UNREACHABLE", "接口网络不可达，请检查网络连接"),
                    SocketError.AccessDenied =>
                        new("API_SOCKET_ACCESS_DENIED", "系统拒绝接口网络连接，请检查网络权限或安全策略"),
                    SocketError.TimedOut =>
                        new("API_TIMEOUT", "接口请求超时，请稍后重试"),
                    SocketError.ConnectionAborted or SocketError.ConnectionReset =>
                        new("API_CONNECTION_RESET", "接口连接中断，请稍后重试；本次请求可能已送达"),
                    _ => new("API_SOCKET_" + socket.SocketErrorCode, "接口网络连接失败，请稍后重试")
                };

            // Checked after socket errors, so a cancellation wrapping a socket failure keeps the
            // socket code. Any OperationCanceledException, including TaskCanceledException, is
            // reported as a timeout whose message warns that the request may have arrived.
            if (chain.Any(x => x is OperationCanceledException))
                return new("API_TIMEOUT", "接口请求超时；本次请求可能已送达，请稍后重试");

            HttpRequestException? http = chain.OfType<HttpRequestException>().FirstOrDefault();
            // This covers DNS failures that surface only through HttpRequestError, with no
            // SocketException in the chain.
            if (http?.HttpRequestError == HttpRequestError.NameResolutionError)
                return new("API_DNS_FAILED", "无法解析接口域名，请检查网络或 DNS 后重试");
            if (http?.HttpRequestError == HttpRequestError.SecureConnectionError ||
                chain.Any(x => x is System.Security.Authentication.AuthenticationException))
            {
                // Within TLS failures, any exception message containing this marker text, compared
                // case-insensitively, selects a separate code from the generic handshake failure.
                if (chain.Any(x => x.Message.Contains("net_frame_read_size", StringComparison.OrdinalIgnoreCase)))
                    return new("API_TLS_INVALID_RECORD",
                        "接口 TLS 收到无法解析的数据；请将本次错误编号提供给客服");
                return new("API_TLS_HANDSHAKE_FAILED",
                    "接口 TLS 握手失败；请将本次错误编号提供给客服");
            }
            // Any remaining HttpRequestException builds its code from the enum name, e.g.
            // ConnectionError gives "API_HTTP_ConnectionError".
            if (http != null)
                return new("API_HTTP_" + http.HttpRequestError, "接口通信失败，请稍后重试");

            // Only the outermost exception is tested here, so a JsonException nested inside
            // another exception falls through to the client fallback.
            if (exception is JsonException or FormatException)
                return new("API_RESPONSE_FORMAT_ERROR", "接口响应或请求数据格式异常，请联系客户支持");

            // The fallback code uses the outer exception's type name, e.g.
            // "API_CLIENT_NullReferenceException".
            return new("API_CLIENT_" + exception.GetType().Name,
                "客户端接口处理异常，请将本次错误编号提供给客服");
        }

        /// <summary>
        /// True only when the outer exception itself is an HttpRequestException for DNS, TLS, or a
        /// connection refused whose direct inner exception is a SocketException. These are
        /// connection-setup failures, so resending cannot duplicate a request.
        /// </summary>
        public static bool CanRetryBeforeHttpSend(Exception exception) =>
            exception is HttpRequestException http &&
            (http.HttpRequestError == HttpRequestError.NameResolutionError ||
             http.HttpRequestError == HttpRequestError.SecureConnectionError ||
             (http.HttpRequestError == HttpRequestError.ConnectionError &&
              http.InnerException is SocketException socket &&
              socket.SocketErrorCode == SocketError.ConnectionRefused));
    }

    public sealed class TorlaVikApiRequestException(string code, string message)
        : InvalidOperationException(message)
    {
        /// <summary>
        /// Carries a synthetic response with Code -1 so callers can handle transport failures
        /// through the same response shape as API replies.
        /// </summary>
        public TorlaVikApiResponse Response { get; } = new()
        {
            Code = -1,
            NetworkErrorCode = code,
            Msg = message
        };
    }

    public static class TorlaVikApiTransport
    {
        public static async Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            Uri target,
            Func<Uri, HttpRequestMessage> createRequest,
            bool allowBeforeSendFailover,
            Func<CancellationToken, Task<Uri?>> findAlternate,
            CancellationToken token)
        {
            try
            {
                // A fresh request is created for each attempt, because an HttpRequestMessage
                // cannot be sent twice by HttpClient.
                HttpRequestMessage request = createRequest(target);
                // ResponseHeadersRead returns once headers arrive, leaving body reading and
                // disposal of the response to the caller.
                return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            }
            catch (Exception exception) when (allowBeforeSendFailover &&
                TorlaVikApiFailure.CanRetryBeforeHttpSend(exception))
            {
                // Cancellation is rechecked before the alternate search, so a cancelled call never
                // starts a failover.
                token.ThrowIfCancellationRequested();
                Uri? alternate = await findAlternate(token);
                // A null result, or an alternate equal to the failed target, means no different
                // route exists. The thrown exception's response code states that the request was
                // not sent.
                if (alternate == null || alternate == target)
                    throw new TorlaVikApiRequestException(
                        "API_FAILOVER_UNAVAILABLE",
                        "当前线路访问失败，已测速的备用线路也无法完成验证；本次请求尚未发送到授权服务器");
                token.ThrowIfCancellationRequested();
                HttpRequestMessage request = createRequest(alternate);
                // The second attempt is not guarded, so any failure here propagates unchanged and
                // failover happens at most once.
                return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            }
        }
    }

    public static class TorlaVikAtomicStateFile
    {
        public static async Task WriteAsync(string path, string content)
        {
            // The random suffix keeps concurrent writers from sharing a temporary file. Placing it
            // beside the target keeps the move on the same volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, content);
                // The overwrite flag lets the move replace an existing state file, so readers see
                // either the old or the new content.
                File.Move(temporary, path, true);
            }
            finally
            {
                // Deletes the temporary file only if the write or move failed; after a successful
                // move the file no longer exists under that name.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }

    public sealed record TorlaVikConnectionCheckResult(
        int? TcpDelay,
        int RealDelay,
        string TcpError = "",
        string RealError = "")
    {
        /// <summary>
        /// A TCP delay of 0 ms counts as passed and null as failed. Real delay must be strictly
        /// positive, so RunAsync's initial -1, or a probe result of 0, fails.
        /// </summary>
        public bool TcpPassed => TcpDelay is >= 0;
        public bool RealPassed => RealDelay > 0;
        public bool RequiresDiagnostic => !TcpPassed || !RealPassed;
        public string TcpText => TcpPassed ? $"通过（{TcpDelay} ms）" : "未通过";
        public string RealText => RealPassed ? $"通过（{RealDelay} ms）" : "未通过";
        public string Summary => "TCP Ping：" + TcpText + "\n真实连接：" + RealText;

        /// <summary>
        /// Yields exactly two checks, TCP first and real second. Delays are clamped to zero or
        /// more, with null becoming 0, and a non-empty error is appended after the status text.
        /// </summary>
        public IEnumerable<TorlaVikDiagnosticCheck> ToEvidence()
        {
            yield return new("connection_precheck_tcp", TcpPassed ? "pass" : "fail",
                TcpPassed ? "TCP_PRECHECK_OK" : "TCP_PRECHECK_FAILED", "初检 TCP Ping",
                TcpText + (TcpError.Length > 0 ? "；" + TcpError : ""), Math.Max(0, TcpDelay ?? 0));
            yield return new("connection_precheck_real", RealPassed ? "pass" : "fail",
                RealPassed ? "REAL_PRECHECK_OK" : "REAL_PRECHECK_FAILED", "初检真实连接",
                RealText + (RealError.Length > 0 ? "；" + RealError : ""), Math.Max(0, RealDelay));
        }
    }

    public static class TorlaVikConnectionChecks
    {
        /// <summary>
        /// Tries the targets in order, running the HTTP and system probes concurrently for each,
        /// and returns an empty string at the first target where both pass. Otherwise the message
        /// depends on whether HTTP passed at any target; an empty target list gives the second
        /// message.
        /// </summary>
        public static async Task<string> CheckProxyPathsAsync(
            IEnumerable<Uri> targets,
            Func<Uri, CancellationToken, Task<TorlaVikDiagnosticCheck>> http,
            Func<Uri, CancellationToken, Task<TorlaVikDiagnosticCheck>> system,
            Action<TorlaVikDiagnosticCheck> report,
            CancellationToken token)
        {
            bool httpPassed = false;
            foreach (Uri target in targets)
            {
                token.ThrowIfCancellationRequested();
                Task<TorlaVikDiagnosticCheck>[] tasks = [http(target, token), system(target, token)];
                TorlaVikDiagnosticCheck[] checks = await Task.WhenAll(tasks);
                // Rechecked after both probes complete, so a cancelled run reports nothing for
                // this target.
                token.ThrowIfCancellationRequested();
                foreach (TorlaVikDiagnosticCheck check in checks) report(check);
                // Task.WhenAll keeps input order, so checks[0] is always the HTTP probe.
                httpPassed |= checks[0].Status == "pass";
                if (checks.All(check => check.Status == "pass")) return string.Empty;
            }
            return httpPassed
                ? "本地 HTTP 代理可用，但系统代理联网未验证，请运行问题检测。"
                : "代理已启动，但 HTTP 联网未验证，请运行问题检测；检测失败不等于节点损坏。";
        }

        /// <summary>
        /// Both probes run concurrently, and each reports its own check through progress as soon as
        /// it finishes, so progress calls follow completion order. Each captured variable is
        /// written by only one local function and read after WhenAll.
        /// </summary>
        public static async Task<TorlaVikConnectionCheckResult> RunAsync(
            Func<CancellationToken, Task<int?>> tcp,
            Func<CancellationToken, Task<int>> real,
            Func<TorlaVikDiagnosticCheck, Task> progress,
            CancellationToken token)
        {
            int? tcpDelay = null;
            int realDelay = -1;
            string tcpError = string.Empty;
            string realError = string.Empty;
            token.ThrowIfCancellationRequested();
            Task tcpTask = Run();
            Task realTask = Real();
            await Task.WhenAll(tcpTask, realTask);
            token.ThrowIfCancellationRequested();
            return new TorlaVikConnectionCheckResult(tcpDelay, realDelay, tcpError, realError);

            async Task Run()
            {
                // The filter lets cancellation propagate instead of being recorded as an error.
                // Any other failure leaves the delay at null and stores an error code.
                try { tcpDelay = await tcp(token); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                { tcpError = TorlaVikDiagnosticProbes.ErrorCode(exception); }
                token.ThrowIfCancellationRequested();
                // A throwaway result with only the TCP half filled supplies the TCP check through
                // First; Real does the same for its half through Last.
                await progress(new TorlaVikConnectionCheckResult(tcpDelay, -1, tcpError).ToEvidence().First());
            }

            async Task Real()
            {
                try { realDelay = await real(token); }
                catch (Exception exception) when (!token.IsCancellationRequested)
                { realError = TorlaVikDiagnosticProbes.ErrorCode(exception); }
                token.ThrowIfCancellationRequested();
                await progress(new TorlaVikConnectionCheckResult(null, realDelay, "", realError).ToEvidence().Last());
            }
        }
    }

    public sealed class TorlaVikNodeRejectedException(int code, string message) : InvalidOperationException(message)
    {
        public int Code { get; } = code;
    }

    public static class TorlaVikConnectionFailure
    {
        /// <summary>
        /// Opens with read, write and delete sharing so a file another process holds can still be
        /// read. Any failure, including the hash timeout, adds a warning check instead of throwing.
        /// The path appears only as a fingerprint.
        /// </summary>
        public static async Task CaptureCoreFileAsync(TorlaVikDiagnosticResult result, string path)
        {
            try
            {
                await using FileStream file = new(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(3));
                long length = file.Length;
                string sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(file, timeout.Token));
                // The hash is compared with a fixed uppercase hex constant, matching
                // Convert.ToHexString's output format.
                result.Checks.Add(new("core_file_snapshot", "info", "CORE_FILE_OBSERVED", "核心文件现场",
                    $"路径指纹={TorlaVikDiagnosticProbes.Fingerprint(path)}；长度={length}；SHA256={sha}；与固定版本一致={sha == "15C2D007954AC53BA69B80EC91242786B3C0B71D52649165B4CA1D5CC96EF8F1"}"));
            }
            catch (Exception exception)
            {
                result.Checks.Add(new("core_file_snapshot", "warning", TorlaVikDiagnosticProbes.ErrorCode(exception), "核心文件现场",
                    $"路径指纹={TorlaVikDiagnosticProbes.Fingerprint(path)}；读取失败；HResult=0x{exception.HResult:X8}。文件缺失或读取失败不能单独证明被安全软件删除。"));
            }
        }

        /// <summary>
        /// The first check uses a core recovery code if one exists anywhere in the exception graph,
        /// else the outer error's code. One info check follows for each distinct exception.
        /// </summary>
        public static TorlaVikDiagnosticResult Create(Exception error, string stage)
        {
            TorlaVikDiagnosticResult result = new()
            {
                Summary = "连接在“" + stage + "”阶段失败；此报告保留现场错误，不代表已执行修复。"
            };
            TorlaVikCoreRecoveryException? core = FindCoreError(error);
            result.Checks.Add(new("connection_failure", "fail", core?.Code ?? TorlaVikDiagnosticProbes.ErrorCode(error),
                "连接失败现场", result.Summary));
            if (core != null)
                result.Checks.Add(new("core_recovery", "fail", core.Code, "核心恢复结果", core.RecoveryResult));

            foreach (Exception current in EnumerateErrors(error))
            {
                // Win32Exception adds its native error code to the evidence line.
                string native = current is System.ComponentModel.Win32Exception win32
                    ? $"；系统错误={win32.NativeErrorCode}" : "";
                result.Checks.Add(new("exception_chain", "info", current.GetType().Name, "异常证据",
                    $"HResult=0x{current.HResult:X8}{native}；调用位置={current.TargetSite?.DeclaringType?.FullName}.{current.TargetSite?.Name}"));
            }
            return result;
        }

        private static TorlaVikCoreRecoveryException? FindCoreError(Exception error)
        {
            foreach (Exception current in EnumerateErrors(error))
                if (current is TorlaVikCoreRecoveryException core) return core;
            return null;
        }

        /// <summary>
        /// Performs an iterative depth-first walk. Aggregate children are pushed in reverse so they
        /// pop in their original order, e.g. Aggregate(A with inner C, B) yields Aggregate, A, C,
        /// B. The reference-equality set yields each object once, even when exceptions are shared
        /// or cyclic.
        /// </summary>
        private static IEnumerable<Exception> EnumerateErrors(Exception error)
        {
            Stack<Exception> pending = new();
            HashSet<Exception> seen = new(ReferenceEqualityComparer.Instance);
            pending.Push(error);
            while (pending.Count > 0)
            {
                Exception current = pending.Pop();
                if (!seen.Add(current)) continue;
                yield return current;
                if (current is AggregateException aggregate)
                    foreach (Exception inner in aggregate.InnerExceptions.Reverse()) pending.Push(inner);
                else if (current.InnerException != null)
                    pending.Push(current.InnerException);
            }
        }
    }
}
