using System.Collections.ObjectModel;

namespace UIToolbars;

/// <summary>
/// AddRange for the bound collections the panels refill (schedules, audits, search results, trees).
/// </summary>
public static class ObservableCollectionExtensions
{
    /// <summary>Adds the items in order, one change notification each.</summary>
    public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
    {
        foreach (var item in items)
            collection.Add(item);
    }
}
