namespace ServiceLib.Common;

/// <summary>Shared headers identifying the client, kept in one static
/// dictionary.</summary>
public static class VelrelorIdentity
{
    /// <summary>
    /// Header names compare case-insensitively. One instance is shared by every caller.
    /// </summary>
    public static Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Merge into a header map; entries already there win.</summary>
    public static void MergeInto(Dictionary<string, string> target)
    {
        foreach (var kv in Headers)
        {
            // The value already in target wins. The target's own comparer decides what counts as a
            // duplicate.
            target.TryAdd(kv.Key, kv.Value);
        }
    }
}
