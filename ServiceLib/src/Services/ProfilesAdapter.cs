using System.Collections;

namespace ServiceLib.Services;

/// <summary>One item seen as a read-only list, for batch APIs called with a single node.</summary>
public sealed class ProfilesAdapter<T>(T item) : IReadOnlyList<T>
{
    public T this[int index] => index == 0 ? item : throw new ArgumentOutOfRangeException(nameof(index));
    public int Count => 1;
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
