using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace EvreTro.Models;

/// <summary>
/// ObservableCollection that batches additions into a single CollectionChanged
/// notification. Adding N items one at a time fires N notifications and forces
/// the WPF ListView to re-measure an increasingly complex list each
/// time, which is what makes large-library loads visibly freeze the app.
/// </summary>
public sealed class RangeObservableCollection<T> : ObservableCollection<T>
{
    public RangeObservableCollection() : base(new List<T>())
    {
    }

    public void AddRange(IEnumerable<T> items) => InsertRange(Count, items);

    public void InsertRange(int index, IEnumerable<T> items)
    {
        var list = items.ToList();
        if (list.Count == 0) return;

        CheckReentrancy();
        ((List<T>)Items).InsertRange(index, list);

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // A List-backed INotifyCollectionChanged consumer (WPF ListView/TreeView) handles
        // Reset as "rebuild everything" without the O(n) per-added-item virtualization work.
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
