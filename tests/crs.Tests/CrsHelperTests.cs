/*
 * Tests for the crs.Helpers extension and static helpers: enum display names, MemoryCache add and
 * get wrappers, the two-way VB-style Like match, XML round trips, text dumps, exception-catching
 * execution, tasks on a new thread, and keyed collections and dictionaries. All tests but the last
 * run in memory. Dump2DbInsertsOrReplacesWithAuditStamp opens the test database through Db.Crs,
 * which also empties the table it names, so the test can expect exactly one row.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Text;
using System.Threading;
using crs.Helpers;
using Crs.Db;
using LinqToDB;
using Xunit;

namespace crs.Tests
{
	public class CrsHelperTests
	{
		/// <summary>
		/// Two-property type used by the serialization, dump and collection tests; the dump test
		/// expects the header Id;Name, in the order the properties are declared.
		/// </summary>
		public class Item
		{
			public int Id { get; set; }
			public string Name { get; set; }
		}

		[Fact]
		public void EnumDisplayNames()
		{
			// Without an argument the full display text is expected, and passing true gives the
			// short form.
			Assert.Equal("Горизонтальная", Dn7WellTypeEnum.Gs.GetEnumDisplayName());
			Assert.Equal("ГС", Dn7WellTypeEnum.Gs.GetEnumDisplayName(true));
			// синоним значения берет атрибут первого члена
			Assert.Equal("ННС", Dn7WellTypeEnum.Nns.GetEnumDisplayName(true));
			// без атрибута — имя члена
			Assert.Equal("Notify", UDSLogAction.Notify.GetEnumDisplayName());
			// An int that is not an enum falls back to its text "5", while a DateTime throws
			// ArgumentException, so the two non-enum cases are expected to behave differently.
			Assert.Equal("5", 5.GetEnumDisplayName());
			Assert.Throws<ArgumentException>(() => DateTime.MinValue.GetEnumDisplayName());
			// Login has no display format, so null is expected; GetEnumDataType is expected to
			// hand back the supplied default Text for Login.
			Assert.Null(UDSLogAction.Login.GetEnumDisplayFormat());
			Assert.Equal(System.ComponentModel.DataAnnotations.DataType.Text, UDSLogAction.Login.GetEnumDataType(System.ComponentModel.DataAnnotations.DataType.Text));
		}

		[Fact]
		public void MemoryCacheHelpers()
		{
			var cache = new MemoryCache("test");
			// Absolute expiry is tried with both a TimeSpan and a DateTime; sliding expiry only
			// with a TimeSpan.
			cache.CrsAddAbsoluteTime("a", 1, TimeSpan.FromMinutes(1));
			cache.CrsAddSlidingTime("b", "x", TimeSpan.FromMinutes(1));
			Assert.Equal(1, cache.CrsGetData<int>("a"));
			Assert.Equal("x", cache.CrsGetData("b"));
			// A missing key gives the default, null for string, instead of throwing.
			Assert.Null(cache.CrsGetData<string>("c"));
			// Expiry 50 ms ahead with a 100 ms sleep: the entry must be gone when read; a sleep
			// shorter than the delay would make the next assert fail.
			cache.CrsAddAbsoluteTime("d", 1, DateTime.Now.AddMilliseconds(50));
			Thread.Sleep(100);
			Assert.Null(cache.CrsGetData("d"));
			// A zero duration is rejected for both absolute and sliding adds.
			Assert.Throws<ArgumentOutOfRangeException>(() => cache.CrsAddAbsoluteTime("e", 1, TimeSpan.Zero));
			Assert.Throws<ArgumentOutOfRangeException>(() => cache.CrsAddSlidingTime("e", 1, TimeSpan.Zero));
		}

		[Fact]
		public void VbLikeBothDirections()
		{
			// Either side may hold the pattern: the second call swaps receiver and argument and
			// still matches, and ADMIN_A1 against admin_a* shows the match ignores case.
			Assert.True(@"CORP\admin_a1".CrsVbLike(@"*\admin_a*"));
			Assert.True(@"*\admin_a*".CrsVbLike(@"CORP\ADMIN_A1"));
			// Each # stands for one digit, so "12" matches "##"; the first letters differ only in
			// case.
			Assert.True("Скв 12".CrsVbLike("скв ##"));
			// [г] is a character set, [!н] a negated set, and ? matches any single character;
			// "нс-1" fails because its first letter is the excluded one.
			Assert.True("гс-1".CrsVbLike("[г]с-?"));
			Assert.False("нс-1".CrsVbLike("[!н]с-?"));
			// A null string never matches, even against *.
			Assert.False(((string) null).CrsVbLike("*"));
		}

		[Fact]
		public void XmlSerialization()
		{
			// GetTempFileName already creates the file, so the finally block always has a file to
			// delete.
			var file = Path.GetTempFileName();
			try
			{
				// The array is written once and read back both from the file and from its text, so
				// the two readers must agree on the format.
				CrsHelper.SerializeAsXml(new[] { new Item { Id = 1, Name = "Куст" } }, file);
				Assert.Equal("Куст", CrsHelper.DeserializeFromXml<Item[]>(file)[0].Name);
				Assert.Equal(1, CrsHelper.DeserializeFromXmlString<Item[]>(File.ReadAllText(file))[0].Id);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void DumpAsText()
		{
			var text = CrsHelper.Dump(new[] { new Item { Id = 1, Name = "a" }, new Item { Id = 2, Name = "b" } }, ";");
			// Expected output is a header of property names, then one line per item, fields joined
			// by the given separator; empty entries are dropped, so a trailing line break makes no
			// difference.
			Assert.Equal(new[] { "Id;Name", "1;a", "2;b" }, text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
			// A null array gives this literal text instead of throwing.
			Assert.Equal("Array is null", CrsHelper.Dump<Item>(null, ";"));
		}

		[Fact]
		public void SafeExecute()
		{
			var errors = new StringBuilder();
			// Actions report success as true or false; functions return their result, or the
			// fallback -1 when they throw.
			Assert.True(CrsHelper.SafeExecute(() => { }));
			Assert.False(CrsHelper.SafeExecute(() => throw new InvalidOperationException("сбой"), TraceEventType.Error, errors));
			Assert.Equal(-1, CrsHelper.SafeExecute<int>(() => throw new InvalidOperationException("сбой 2"), -1, TraceEventType.Verbose, errors));
			Assert.Equal(5, CrsHelper.SafeExecute(() => 5));
			// Only the second failure's message is checked to reach the supplied StringBuilder,
			// logged at Verbose level.
			Assert.Contains("сбой 2", errors.ToString());
		}

		[Fact]
		public void StartNewThreadTask()
		{
			var caller = Thread.CurrentThread.ManagedThreadId;
			// The delegate returns the id of the thread it ran on, which must differ from the test
			// thread.
			Assert.NotEqual(caller, CrsHelper.StartNewThreadTask(() => Thread.CurrentThread.ManagedThreadId).Result);
			// The state overload passes 3 as object; the delegate casts it and doubles it to 6.
			Assert.Equal(6, CrsHelper.StartNewThreadTask(f => (int) f * 2, 3).Result);
			var failed = CrsHelper.StartNewThreadTask<int>(() => throw new InvalidOperationException("x"));
			// A faulted task surfaces on Wait as an AggregateException whose inner exception is
			// the original InvalidOperationException.
			Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => failed.Wait()).InnerException);
		}

		[Fact]
		public void KeyedCollectionsAndDictionaries()
		{
			var items = new[] { new Item { Id = 1, Name = "a" }, new Item { Id = 2, Name = "b" }, new Item { Id = 1, Name = "c" } };
			// повтор ключа — ошибка
			Assert.Throws<ArgumentException>(() => items.CrsToKeyedCollection(f => f.Id));
			// Take(2) leaves ids 1 and 2 only, so no key repeats.
			var keyed = items.Take(2).CrsToKeyedCollection(f => f.Id);
			Assert.Equal(2, keyed.Count);
			Assert.True(keyed.CrsTryGetValue(2, out var b));
			Assert.Equal("b", b.Name);
			// For a missing key TryGetValue gives false and GetValueOrDefault gives null for this
			// reference type.
			Assert.False(keyed.CrsTryGetValue(3, out _));
			Assert.Null(keyed.CrsGetValueOrDefault(3));
			var dict = items.Take(2).ToDictionary(f => f.Id, f => f.Name);
			// The dictionary overload returns the supplied default "z" for the absent key 9.
			Assert.Equal("z", dict.CrsGetValueOrDefault(9, "z"));
			var set = new[] { "A" }.CrsToHashSet(StringComparer.OrdinalIgnoreCase);
			// With the case-insensitive comparer "a" duplicates "A", so only "b" is added and
			// Count is 2.
			set.CrsAddRange(new[] { "a", "b" });
			Assert.Equal(2, set.Count);
			// A null sequence is turned into an empty one instead of throwing.
			Assert.Empty(((int[]) null).CrsEmptyIfNull());
		}

		[Fact]
		public void Dump2DbInsertsOrReplacesWithAuditStamp()
		{
			// Db.Crs empties the TblNarZakaz table, so Single below sees only this test's row.
			using (var ctx = Db.Crs(typeof(TblNarZakaz)))
			{
				var item = new TblNarZakaz { fileName = "a.xlsx", hashValue = "1" };
				CrsHelper.Dump2Db(new GenericIdentity("dumper"), new[] { item });
				// The first call is expected to set a non-empty dbid on the passed object itself.
				Assert.NotEqual(Guid.Empty, item.dbid);
				item.fileName = "b.xlsx";
				// Same dbid again: the row must be replaced, not added, since Single would throw
				// on two rows, and creatorName must carry the new identity's name.
				CrsHelper.Dump2Db(new GenericIdentity("dumper2"), new[] { item });
				var row = ctx.GetTable<TblNarZakaz>().Single();
				Assert.Equal("b.xlsx", row.fileName);
				Assert.Equal("dumper2", row.creatorName);
			}
		}
	}
}
