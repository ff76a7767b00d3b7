namespace ServiceLib.Aether;

/// <summary>
/// A running live session: the arguments of its core, the port it uses, whether it is
/// listening, and the key of its exit.
/// </summary>
public sealed record AetherLiveSession(
    IReadOnlyList<string> Arguments,
    int                   Port,
    bool                  Listening,
    string                ExitKey);
