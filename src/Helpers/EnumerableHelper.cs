/*
 * Provides LINQ-style extensions for building sorted sets, splitting and grouping sequences,
 * reading enum descriptions, generating sequences from a state, finding all extreme elements, and
 * iterating with an optional index. MaxBy and MinBy both hand off to ExtremaBy. MinBy negates the
 * comparison so that the same "greater wins" loop picks minima. Split, GroupAdjacent and Generate_
 * are iterators, so their bodies run only as the result is enumerated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace crs.Helpers
{
	public static class EnumerableHelper
	{
		/// <summary>
		/// SortedSet uses the default comparer for T, so items that compare equal appear only once.
		/// </summary>
		internal static SortedSet<T> ToSortedSet<T>(this IEnumerable<T> enumerable)
		{
			return new SortedSet<T>(enumerable);
		}

		/// <summary>
		/// Items are ordered by the selected key; when items have keys that compare equal, they
		/// count as duplicates and only one of them is kept.
		/// </summary>
		internal static SortedSet<T> ToSortedSet<T, TKey>(this IEnumerable<T> enumerable, Func<T, TKey> keySelector)
			where TKey : IComparable<TKey>
		{
			var comparer = new SelectorComparer<TKey, T>(keySelector);
			return new SortedSet<T>(enumerable, comparer);
		}

		/// <summary>
		/// Separator items are dropped and empty runs are skipped. For example, [1,0,2,3,0,0,4]
		/// split on x == 0 gives [1], [2,3], [4].
		/// </summary>
		public static IEnumerable<IList<T>> Split<T>(this IEnumerable<T> source, Func<T, bool> splitFunc)
		{
			var current = new List<T>();
			foreach (var item in source) {
				if (splitFunc(item)) {
					if (current.Count > 0)
						yield return current;
					// A new list is started because the list just yielded now belongs to the
					// caller and must not be refilled.
					current = new List<T>();
				}
				else {
					current.Add(item);
				}
			}
			// Emits the run after the last separator; a source with no kept items yields nothing.
			if (current.Count > 0)
				yield return current;
		}

		/// <summary>
		/// For an enum value, ToString names its field, so the field's [Description] text is
		/// returned. With no such field or attribute, the ToString text is returned. GetType is
		/// called on source, so source must not be null.
		/// </summary>
		public static string GetDescription<T>(this T source)
		{
			var fi = source.GetType().GetField(source.ToString());
			var attributes = (DescriptionAttribute[])fi?.GetCustomAttributes(
				typeof(DescriptionAttribute), false);
			return attributes?.Length > 0 ? attributes[0].Description : source.ToString();
		}

		[Obsolete("Use System.Linq.Enumerable.Concat method")]
		internal static IEnumerable<T> Concat<T>(this IEnumerable<T> src, T item)
		{
			return src.Concat(new[] {item});
		}

		[Obsolete("Use System.Linq.Enumerable.Concat method")]
		internal static IEnumerable<T> Concat<T>(this IEnumerable<T> src, params T[] items)
		{
			return src.Concat(items.AsEnumerable());
		}

		/// <summary>
		/// Groups runs of consecutive items whose keys are equal by default equality, keeping
		/// source order. Keys A,A,B,A give three groups: A with two items, B with one, A with one.
		/// A key can therefore recur in separate groups.
		/// </summary>
		internal static IEnumerable<IGrouping<TKey, TSource>> GroupAdjacent<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			// The flag marks whether any key has been seen yet, because default(TKey) may equal a
			// real key.
			var lastKeyInitialized = false;
			var lastKey = default(TKey);
			var currentList = new List<TSource>();
			foreach (var item in source) {
				var key = keySelector(item);
				if (lastKeyInitialized) {
					if (!EqualityComparer<TKey>.Default.Equals(key, lastKey)) {
						yield return new GroupOfAdjacent<TSource, TKey>(currentList, lastKey);
						currentList = new List<TSource> {item};
						lastKey = key;
					}
					else {
						currentList.Add(item);
						lastKey = key;
					}
				}
				else {
					currentList.Add(item);
					lastKey = key;
					lastKeyInitialized = true;
				}
			}

			// Emits the last open group; an empty source yields no groups.
			if (lastKeyInitialized)
				yield return new GroupOfAdjacent<TSource, TKey>(currentList, lastKey);
		}

		/// <summary>
		/// Arguments are checked here, outside the iterator, so a null delegate throws at the call
		/// rather than at first enumeration. Generate(0, s =&gt; s &lt; 3, s =&gt; s + 1, s =&gt; s
		/// * 10) yields 0, 10, 20.
		/// </summary>
		internal static IEnumerable<TResult> Generate<TState, TResult>(
			TState initialState, Func<TState, bool> condition,
			Func<TState, TState> iterate, Func<TState, TResult> resultSelector)
		{
			if (condition == null)
				throw new ArgumentNullException(nameof(condition));

			if (iterate == null)
				throw new ArgumentNullException(nameof(iterate));

			if (resultSelector == null)
				throw new ArgumentNullException(nameof(resultSelector));

			return Generate_(initialState, condition, iterate, resultSelector);
		}

		private static IEnumerable<TResult> Generate_<TState, TResult>(
			TState initialState, Func<TState, bool> condition,
			Func<TState, TState> iterate, Func<TState, TResult> resultSelector)
		{
			for (var state = initialState; condition(state); state = iterate(state))
				yield return resultSelector(state);
		}

		#region MaxBy
		internal static IList<TSource> MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (keySelector == null)
				throw new ArgumentNullException(nameof(keySelector));
			return MaxBy(source, keySelector, Comparer<TKey>.Default);
		}

		internal static IList<TSource> MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IComparer<TKey> comparer)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (keySelector == null)
				throw new ArgumentNullException(nameof(keySelector));
			if (comparer == null)
				throw new ArgumentNullException(nameof(comparer));
			return ExtremaBy(source, keySelector, (key, minValue) => comparer.Compare(key, minValue));
		}

		/// <summary>
		/// Returns every element that shares the extreme key, in source order, and throws
		/// InvalidOperationException on an empty source. A positive compare result restarts the
		/// list and zero appends a tie. With keys 3,5,5,2, MaxBy returns both items keyed 5 and
		/// MinBy returns the item keyed 2.
		/// </summary>
		private static IList<TSource> ExtremaBy<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TKey, TKey, int> compare)
		{
			var result = new List<TSource>();
			using (var enumerator = source.GetEnumerator())
			{
				if (!enumerator.MoveNext())
					throw new InvalidOperationException("Source sequence doesn't contain any elements.");

				var current = enumerator.Current;
				var resKey = keySelector(current);
				result.Add(current);
				while (enumerator.MoveNext())
				{
					var candidate = enumerator.Current;
					var candidateProjected = keySelector(candidate);
					var comparison = compare(candidateProjected, resKey);
					if (comparison == 0)
					{
						result.Add(candidate);
					}
					else if (comparison > 0)
					{
						result = new List<TSource> {candidate};
						resKey = candidateProjected;
					}
				}
			}
			return result;
		}
		#endregion

		internal static TSource Min<TSource>(this IEnumerable<TSource> source, IComparer<TSource> comparer)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (comparer == null)
				throw new ArgumentNullException(nameof(comparer));
			// Each item is its own key, and the first of any tied minima is returned.
			return source.MinBy(x => x, comparer).First();
		}

		internal static IList<TSource> MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (keySelector == null)
				throw new ArgumentNullException(nameof(keySelector));
			return MinBy(source, keySelector, Comparer<TKey>.Default);
		}

		internal static IList<TSource> MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IComparer<TKey> comparer)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (keySelector == null)
				throw new ArgumentNullException(nameof(keySelector));
			if (comparer == null)
				throw new ArgumentNullException(nameof(comparer));

			// Negating the comparison makes a smaller key compare as positive, so ExtremaBy keeps
			// minima.
			return ExtremaBy(source, keySelector, (key, minValue) => -comparer.Compare(key, minValue));
		}

		internal static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> onNext)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (onNext == null)
				throw new ArgumentNullException(nameof(onNext));

			foreach (var e in source)
				onNext(e);
		}

		internal static void ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource, int> onNext)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (onNext == null)
				throw new ArgumentNullException(nameof(onNext));

			var index = 0;
			// checked makes the index throw OverflowException instead of wrapping past
			// int.MaxValue.
			foreach (var element in source)
				onNext(element, checked(index++));
		}
	}
}
