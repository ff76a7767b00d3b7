/// <summary>
/// Sorts the given path array in place into descending, case-insensitive ordinal order.
/// </summary>
internal static class RalmeRiaPathOrdering
{
    internal static string[] OrderByDescendingPath(this string[] paths)
    {
        // Passing right before left reverses the comparison, giving descending order.
        System.Array.Sort(paths, (left, right) => string.Compare(right, left, System.StringComparison.OrdinalIgnoreCase));
        // The caller's own array comes back sorted, not a copy.
        return paths;
    }
}
