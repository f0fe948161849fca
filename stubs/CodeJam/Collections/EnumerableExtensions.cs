// Stand-in for CodeJam (not served by any registry): only the members crs calls, written from the calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodeJam.Collections
{
	public static class EnumerableExtensions
	{
		/// <summary>Элементы с различными ключами (первый элемент для каждого ключа).</summary>
		public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
			DistinctBy(source, keySelector, EqualityComparer<TKey>.Default);

		public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
		{
			var keys = new HashSet<TKey>(comparer);
			foreach (var item in source)
				if (keys.Add(keySelector(item)))
					yield return item;
		}

		/// <summary>Элементы с индексом и признаками первого и последнего.</summary>
		public static IEnumerable<IndexedItem<T>> WithIndex<T>(this IEnumerable<T> source)
		{
			using (var e = source.GetEnumerator())
			{
				if (!e.MoveNext())
					yield break;
				var index = 0;
				var current = e.Current;
				var isFirst = true;
				while (true)
				{
					var hasNext = e.MoveNext();
					yield return new IndexedItem<T>(current, index++, isFirst, !hasNext);
					if (!hasNext)
						yield break;
					current = e.Current;
					isFirst = false;
				}
			}
		}

		/// <summary>Словарь по ключу: из повторяющихся ключей остается первый (DictionaryDuplicate.FirstWins).</summary>
		public static Dictionary<TKey, T> ToDictionary<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, DictionaryDuplicate duplicateHandling)
		{
			// The duplicateHandling argument is ignored. The first item for a key always wins,
			// unlike CodeJam, which applies the chosen mode.
			var result = new Dictionary<TKey, T>();
			foreach (var item in source)
			{
				var key = keySelector(item);
				if (!result.ContainsKey(key))
					result.Add(key, item);
			}
			return result;
		}

		/// <summary>Соседние элементы с равными ключами — в одну группу (порядок сохраняется).</summary>
		public static IEnumerable<IGrouping<TKey, T>> GroupWhileEquals<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector) =>
			GroupWhileEquals(source, keySelector, EqualityComparer<TKey>.Default);

		public static IEnumerable<IGrouping<TKey, T>> GroupWhileEquals<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
		{
			Grouping<TKey, T> group = null;
			foreach (var item in source)
			{
				var key = keySelector(item);
				if (group == null || !comparer.Equals(group.Key, key))
				{
					if (group != null)
						yield return group;
					group = new Grouping<TKey, T>(key);
				}
				group.Items.Add(item);
			}
			if (group != null)
				yield return group;
		}

		private sealed class Grouping<TKey, T> : IGrouping<TKey, T>
		{
			public Grouping(TKey key) => Key = key;
			public TKey Key { get; }
			public List<T> Items { get; } = new List<T>();
			public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
			System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		}

		/// <summary>Последовательность как массив (без копирования, если это уже массив).</summary>
		public static T[] AsArray<T>(this IEnumerable<T> source) => source as T[] ?? source.ToArray();

		/// <summary>Разбивает последовательность на части не больше заданного размера.</summary>
		public static IEnumerable<T[]> Split<T>(this IEnumerable<T> source, int size)
		{
			if (size <= 0)
				throw new ArgumentOutOfRangeException(nameof(size));
			var buffer = new List<T>(size);
			foreach (var item in source)
			{
				buffer.Add(item);
				if (buffer.Count == size)
				{
					yield return buffer.ToArray();
					buffer.Clear();
				}
			}
			if (buffer.Count > 0)
				yield return buffer.ToArray();
		}

		/// <summary>Последние <paramref name="count"/> элементов.</summary>
		public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
		{
			var queue = new Queue<T>();
			if (count <= 0)
				return queue;
			foreach (var item in source)
			{
				if (queue.Count == count)
					queue.Dequeue();
				queue.Enqueue(item);
			}
			return queue;
		}

		/// <summary>Все потомки элементов (в глубину), включая сами элементы.</summary>
		public static IEnumerable<T> Flatten<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> childrenSelector)
		{
			foreach (var item in source)
			{
				yield return item;
				foreach (var child in Flatten(childrenSelector(item), childrenSelector))
					yield return child;
			}
		}
	}

	/// <summary>Элемент последовательности с его положением.</summary>
	public struct IndexedItem<T>
	{
		public IndexedItem(T item, int index, bool isFirst, bool isLast)
		{
			Item = item;
			Index = index;
			IsFirst = isFirst;
			IsLast = isLast;
		}

		public T Item { get; }
		public int Index { get; }
		public bool IsFirst { get; }
		public bool IsLast { get; }
	}

	/// <summary>Обработка повторяющихся ключей при построении словаря.</summary>
	public enum DictionaryDuplicate
	{
		/// <summary>
		/// Only FirstWins exists in this stub, unlike CodeJam, which also defines other duplicate
		/// modes.
		/// </summary>
		FirstWins,
	}

	public static class DictionaryExtensions
	{
		/// <summary>Значение по ключу или значение по умолчанию.</summary>
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default) =>
			dictionary.TryGetValue(key, out var value) ? value : defaultValue;
	}
}
