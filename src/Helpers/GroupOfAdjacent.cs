/*
 * Presents a supplied list under a key as a LINQ IGrouping; enumeration walks that same list
 * instance, so later changes to the list show in the group.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace crs.Helpers
{
	internal sealed class GroupOfAdjacent<TSource, TKey> : IGrouping<TKey, TSource>
	{
		readonly List<TSource> _items;

		public GroupOfAdjacent(List<TSource> items, TKey key)
		{
			_items = items;
			Key = key;
		}

		public TKey Key { get; }

		public IEnumerator<TSource> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
