namespace ServiceLib;

/// <summary>
/// Where Gardarex's operator API listens on this OS (<see cref="GardarexControlAddress"/> makes the
/// name): a named pipe on Windows, a Unix socket elsewhere. Exactly one address member is set.
/// </summary>
public sealed record GardarexControlEndpoint(string? PipeName, string? SocketPath)
{
    /// <summary>What the Gardarex app listens on here, for the folder gardarex.exe runs from.</summary>
    public static GardarexControlEndpoint For(string programFolder)
        => OperatingSystem.IsWindows()
            ? new GardarexControlEndpoint(GardarexControlAddress.PipeName(programFolder), null)
            : new GardarexControlEndpoint(null, GardarexControlAddress.SocketPath(programFolder));

    /// <summary>The full pipe path (\\.\pipe\name), the socket path, or "(nowhere)".</summary>
    public override string ToString()
        => PipeName is not null ? $@"\\.\pipe\{PipeName}" : SocketPath ?? "(nowhere)";
}
