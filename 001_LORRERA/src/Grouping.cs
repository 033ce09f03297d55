/*
 * An observable list tagged with a read-only key, filled from a sequence without raising change
 * notifications.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace LORRERA
{
	public class Grouping<K, T> :
		ObservableCollection<T>
	{
		public K Key { get; private set; }
		public Grouping(K key, IEnumerable<T> items)
		{
			Key = key;
			foreach (var item in items)
				this.Items.Add(item);
		}
	}
}
