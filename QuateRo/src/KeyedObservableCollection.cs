using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuateRo
{
	/// <summary>
	/// An observable collection whose items can also be looked up by a key taken from each item.
	/// The key index is kept in step with the list on every insert, replace, remove and clear.
	/// </summary>
	public abstract class KeyedObservableCollection<TKey, TItem> : ObservableCollection<TItem>
	{
		private readonly Dictionary<TKey, TItem> index = new Dictionary<TKey, TItem>();

		protected KeyedObservableCollection()
		{
		}

		protected abstract TKey GetKeyForItem(TItem item);

		public TItem this[TKey key]
		{
			get { return index[key]; }
		}

		public bool TryGetValue(TKey key, out TItem item)
		{
			return index.TryGetValue(key, out item);
		}

		public bool Contains(TKey key)
		{
			return index.ContainsKey(key);
		}

		public bool Remove(TKey key)
		{
			TItem item;
			if (!index.TryGetValue(key, out item))
				return false;
			return Remove(item);
		}

		#region Index upkeep
		protected override void InsertItem(int position, TItem item)
		{
			// Adding throws on a duplicate key before the list changes.
			index.Add(GetKeyForItem(item), item);
			base.InsertItem(position, item);
		}

		protected override void SetItem(int position, TItem item)
		{
			var oldKey = GetKeyForItem(Items[position]);
			var newKey = GetKeyForItem(item);
			if (!EqualityComparer<TKey>.Default.Equals(oldKey, newKey))
			{
				index.Add(newKey, item);
				index.Remove(oldKey);
			}
			else
			{
				index[newKey] = item;
			}
			base.SetItem(position, item);
		}

		protected override void RemoveItem(int position)
		{
			index.Remove(GetKeyForItem(Items[position]));
			base.RemoveItem(position);
		}

		protected override void ClearItems()
		{
			index.Clear();
			base.ClearItems();
		}
		#endregion
	}
}
