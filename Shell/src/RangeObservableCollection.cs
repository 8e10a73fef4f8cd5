using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

/// <summary>
/// An ObservableCollection that adds many items with a single Reset notification.
/// </summary>
public class RangeObservableCollection<T> : ObservableCollection<T>
{
	public void AddRange(IEnumerable<T> items)
	{
		CheckReentrancy();
		foreach (T item in items)
			Items.Add(item);
		OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Count"));
		OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
		OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
	}

	public new void ClearItems()
	{
		base.ClearItems();
	}
}
