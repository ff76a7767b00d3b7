using ServiceLib.Models.Entities;

namespace ServiceLib.Aether;

/// <summary>
/// Resolve-by-name outcome: exactly one match, ambiguity, or nothing. Replaces nullable
/// lookups + raw counts with a single typed result.
/// </summary>
public abstract record ByName<T>
{
    /// <summary>
    /// The private constructor keeps the set of cases closed to the nested records, so a switch
    /// over One, Several and None covers every outcome.
    /// </summary>
    private ByName() { }

    public sealed record One(T Value) : ByName<T>;

    public sealed record Several : ByName<T>
    {
        public static readonly Several Instance = new();
    }

    public sealed record None : ByName<T>
    {
        public static readonly None Instance = new();
    }
}

public static class ByName
{
    /// <summary>Trimmed exact-name search returning One/Several/None semantics.</summary>
    public static ByName<T> Find<T>(string? name, IEnumerable<T> items, Func<T, string?> nameOf)
    {
        // A null or blank name never matches anything, even items whose own name is blank.
        var wanted = KotlinText.TrimOrNull(name) ?? string.Empty;
        if (wanted.Length == 0)
        {
            return ByName<T>.None.Instance;
        }

        ByName<T>.One? firstHit = null;
        foreach (var item in items)
        {
            // Both sides are trimmed, so " exit " and "exit" count as the same name; comparison
            // stays case-sensitive.
            if ((KotlinText.TrimOrNull(nameOf(item)) ?? string.Empty) != wanted)
            {
                continue;
            }

            if (firstHit is not null)
            {
                // Stops at the second hit; later items are never read.
                return ByName<T>.Several.Instance;
            }

            firstHit = new ByName<T>.One(item);
        }

        return firstHit ?? (ByName<T>)ByName<T>.None.Instance;
    }
}
