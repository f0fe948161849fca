/*
 * A KeyedCollection that gets each item's key from a delegate supplied at construction; the
 * delegate must not be null.
 */
using System;
using System.Collections.ObjectModel;

namespace crs.Helpers
{
	public class KeyedCollectionEx<TKey, TItem> : KeyedCollection<TKey, TItem>
	{
		readonly Func<TItem, TKey> _keySelector;
		public KeyedCollectionEx(Func<TItem, TKey> keySelector)
		{
			_keySelector = keySelector ?? throw new ArgumentNullException(nameof(keySelector));
		}

		protected override TKey GetKeyForItem(TItem item)
		{
			return _keySelector(item);
		}
	}
}
