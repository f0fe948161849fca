/*
 * Pins the behavior of the shared helpers: Split, GroupAdjacent, Generate, MinBy/MaxBy,
 * ToSortedSet and indexed ForEach over sequences; tolerance checks and rounding on numbers; and
 * KeyedCollectionEx lookup by key.
 */
using System;
using System.Linq;
using crs.Helpers;
using Xunit;

namespace crs.Tests
{
	public class GeneralHelpersTests
	{
		[Fact]
		public void SplitAndGroupAdjacent()
		{
			// Split drops the separators and the empty runs they make. The leading 0, the double 0
			// and the trailing 0 leave only [1,2] and [3].
			var parts = new[] { 0, 1, 2, 0, 0, 3, 0 }.Split(i => i == 0).ToArray();
			Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, parts.Select(p => p.ToArray()).ToArray());

			// Only neighbouring items with an equal key are grouped, so 'a' forms two groups
			// around 'b'.
			var groups = new[] { "a1", "a2", "b1", "a3" }.GroupAdjacent(s => s[0]).ToArray();
			Assert.Equal(new[] { 'a', 'b', 'a' }, groups.Select(g => g.Key).ToArray());
			Assert.Equal(new[] { "a1", "a2" }, groups[0].ToArray());
			Assert.Empty(new string[0].GroupAdjacent(s => s));
			// null-ключ после первого элемента — своя группа
			Assert.Equal(new[] { "a", null }, new[] { "a", null, null }.GroupAdjacent(s => s).Select(g => g.Key).ToArray());
		}

		[Fact]
		public void Generate()
		{
			// The seed is 1 Nov 2020. Nov, Dec and Jan pass the condition; 1 Feb fails it, so
			// three months come out: 11, 12, 1.
			var months = EnumerableHelper.Generate(new DateTime(2020, 11, 1), d => d < new DateTime(2021, 2, 1), d => d.AddMonths(1), d => d.Month).ToArray();
			Assert.Equal(new[] { 11, 12, 1 }, months);
			// Nothing is enumerated here, so the null condition must be rejected at call time.
			Assert.Throws<ArgumentNullException>(() => EnumerableHelper.Generate<int, int>(0, null, i => i, i => i));
		}

		[Fact]
		public void MinByMaxBy_AllTiedItems()
		{
			var items = new[] { "bb", "a", "cc", "d" };
			// All items tied on the extreme key come back, in input order, not just the first one.
			Assert.Equal(new[] { "bb", "cc" }, items.MaxBy(s => s.Length).ToArray());
			Assert.Equal(new[] { "a", "d" }, items.MinBy(s => s.Length).ToArray());
			Assert.Equal("a", items.Min(StringComparer.Ordinal));
			// The call alone throws on empty input, with no enumeration needed.
			Assert.Throws<InvalidOperationException>(() => new string[0].MaxBy(s => s.Length));
		}

		[Fact]
		public void ToSortedSet_ByKey()
		{
			// "bb" and "zz" share key 2, and the first one seen ("bb") is the one kept.
			var set = new[] { "ccc", "a", "bb", "zz" }.ToSortedSet(s => s.Length);
			// одинаковый ключ — один элемент
			Assert.Equal(new[] { "a", "bb", "ccc" }, set.ToArray());
			Assert.Equal(new[] { 1, 2, 3 }, new[] { 3, 1, 2, 1 }.ToSortedSet().ToArray());
		}

		[Fact]
		public void ForEach_WithIndex()
		{
			var sum = 0;
			// The index is zero-based: 10×1 + 20×2 = 50.
			new[] { 10, 20 }.ForEach((v, i) => sum += v * (i + 1));
			Assert.Equal(50, sum);
		}

		[Fact]
		public void FloatHelper_ZeroSameValueRound()
		{
			Assert.True(0.0.IsZero());
			// The default tolerance is smaller than 1e-300.
			Assert.False(1e-300.IsZero());
			Assert.True(0.001.IsZero(0.01));
			Assert.True(0m.IsZero());
			Assert.False(0.5f.IsZero());
			// With tolerance 0.01, a difference of 0.004 counts as equal and 0.1 does not.
			Assert.True(1.0.SameValue(1.004, 0.01));
			Assert.False(1.0.SameValue(1.1, 0.01));
			Assert.True(2f.SameValue(2f));
			// Round defaults to one digit, so 1.25001 gives 1.3. With two digits, 1.2501 gives
			// 1.25.
			Assert.Equal(1.3, 1.25001.Round());
			Assert.Equal(1.25, 1.2501.Round(2));
		}

		[Fact]
		public void KeyedCollectionEx_LookupByKey()
		{
			// The key is the string length, so c[3] is "bbb". Adding "c" repeats key 1 held by "a"
			// and throws. A null key selector is rejected in the constructor.
			var c = new KeyedCollectionEx<int, string>(s => s.Length) { "a", "bbb" };
			Assert.Equal("bbb", c[3]);
			Assert.False(c.Contains(2));
			Assert.Throws<ArgumentException>(() => c.Add("c"));
			Assert.Throws<ArgumentNullException>(() => new KeyedCollectionEx<int, string>(null));
		}
	}
}
