using System.Collections.ObjectModel;

namespace ServiceLib.TorlaVik;

/// <summary>AddRange for the view model's plain ObservableCollection lists (they were DynamicData collections).</summary>
internal static class TorlaVikCollectionExtensions
{
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items.ToList())
        {
            collection.Add(item);
        }
    }
}
