/*
 * Compares two items by projecting each through the selector and comparing the resulting keys with
 * their CompareTo.
 */
using System;
using System.Collections.Generic;

namespace crs.Helpers
{
	internal sealed class SelectorComparer<TKey, TItem> : IComparer<TItem>
		where TKey : IComparable<TKey>
	{
		readonly Func<TItem, TKey> _selector;

		public SelectorComparer(Func<TItem, TKey> selector)
		{
			_selector = selector;
		}

		public int Compare(TItem x, TItem y)
		{
			var xx = _selector(x);
			var yy = _selector(y);

			return xx.CompareTo(yy);
		}
	}
}
