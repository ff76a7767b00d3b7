using System.ComponentModel;
using System.Security.Cryptography;

namespace ServiceLib.TorlaVik;

/// <summary>One entry of a system proxy server string ("host:port" or "scheme=host:port;...").</summary>
public sealed record TorlaVikProxyEndpoint(string Scheme, string Host, int Port);

/// <summary>
/// Small helpers the diagnostics share: a stable error code for an exception, a short
/// non-reversible tag for paths and hosts, and parsing of the Windows proxy server string.
/// </summary>
public static class TorlaVikDiagnosticProbes
{
    /// <summary>
    /// Codes such as WIN32_5, SOCKET_ConnectionRefused, HTTP_NameResolutionError or TIMEOUT. An
    /// exception whose message is itself a code (CORE_PROCESS_TIMEOUT) keeps that code.
    /// </summary>
    public static string ErrorCode(Exception exception)
    {
        while (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
            exception = aggregate.InnerExceptions[0];
        return exception switch
        {
            TorlaVikCoreRecoveryException core => core.Code,
            TorlaVikApiRequestException api => api.Response.NetworkErrorCode,
            _ when Regex.IsMatch(exception.Message, "^[A-Z][A-Z0-9_]{2,}$") => exception.Message,
            SocketException socket => "SOCKET_" + socket.SocketErrorCode,
            Win32Exception win32 => "WIN32_" + win32.NativeErrorCode,
            HttpRequestException http when http.InnerException is SocketException inner => "SOCKET_" + inner.SocketErrorCode,
            HttpRequestException http => "HTTP_" + http.HttpRequestError,
            TimeoutException or OperationCanceledException => "TIMEOUT",
            UnauthorizedAccessException => "ACCESS_DENIED",
            FileNotFoundException or DirectoryNotFoundException => "FILE_NOT_FOUND",
            IOException io => $"IO_0x{io.HResult:X8}",
            _ => exception.GetType().Name
        };
    }

    /// <summary>First 12 hex digits of the SHA-256 of the trimmed, lower-cased value; "none" when empty.</summary>
    public static string Fingerprint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "none";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToLowerInvariant()));
        return Convert.ToHexString(hash, 0, 6).ToLowerInvariant();
    }

    /// <summary>
    /// Parses "127.0.0.1:10808" or "http=127.0.0.1:10808;https=...;socks=..."; null when the string
    /// is empty or any entry lacks a host or a valid port.
    /// </summary>
    public static IReadOnlyList<TorlaVikProxyEndpoint>? ParseProxyEndpoints(string? server)
    {
        if (string.IsNullOrWhiteSpace(server))
            return null;
        var endpoints = new List<TorlaVikProxyEndpoint>();
        foreach (var part in server.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var equals = part.IndexOf('=');
            var scheme = equals > 0 ? part[..equals].Trim().ToLowerInvariant() : string.Empty;
            var address = (equals >= 0 ? part[(equals + 1)..] : part).Trim();
            if (address.Contains("://", StringComparison.Ordinal))
                address = address[(address.IndexOf("://", StringComparison.Ordinal) + 3)..];
            var colon = address.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(address[(colon + 1)..].TrimEnd('/'), out var port) || port is < 1 or > 65535)
                return null;
            endpoints.Add(new TorlaVikProxyEndpoint(scheme, address[..colon].Trim('[', ']'), port));
        }
        return endpoints.Count > 0 ? endpoints : null;
    }
}
