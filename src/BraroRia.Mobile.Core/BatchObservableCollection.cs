/*
 * Replaces the collection's contents in one pass and raises a single Reset notification instead of
 * one event per added item.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace BraroRia.Mobile.Core;
public sealed class BatchObservableCollection<T> : ObservableCollection<T> {
    public void ReplaceWith(IReadOnlyList<T> values) {
        CheckReentrancy();
        // Writing to Items bypasses the per-item events, so Count and Item[] are raised explicitly
        // below.
        Items.Clear();
        foreach (T value in values) Items.Add(value);
        OnPropertyChanged(new PropertyChangedEventArgs("Count"));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
