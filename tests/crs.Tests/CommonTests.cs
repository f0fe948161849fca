/*
 * Tests for the crs.Common and crs.Helpers utilities: month arithmetic and interval overlap, a
 * natural and a fuzzy name comparer, an INI reader and writer, and memberwise equality of the aux
 * data types. Each test builds its inputs inline and checks results with xUnit asserts. Only the
 * INI test touches disk: it writes a temp file and deletes it in finally.
 */
using System;
using System.IO;
using System.Linq;
using crs.Common;
using crs.Helpers;
using Xunit;

namespace crs.Tests
{
	public class CommonTests
	{
		[Fact]
		public void DateTimeHelper_MonthDifferenceAndOverlap()
		{
			// February 2019 to April 2020 counts as 14 months. The swapped call on the next line
			// shows that argument order does not change the result.
			Assert.Equal(14, DateTimeHelper.GetMonthDifference(new DateTime(2019, 2, 1), new DateTime(2020, 4, 30)));
			Assert.Equal(14, DateTimeHelper.GetMonthDifference(new DateTime(2020, 4, 30), new DateTime(2019, 2, 1)));
			Assert.True(DateTimeHelper.IsOverlap(new DateTime(2019, 2, 1), new DateTime(2019, 2, 28), new DateTime(2019, 2, 12), new DateTime(2019, 3, 1)));
			// The ranges share only 28 February and still overlap, so end dates are inclusive. The
			// next line shows that a one-day gap does not overlap.
			Assert.True(DateTimeHelper.IsOverlap(new DateTime(2019, 2, 1), new DateTime(2019, 2, 28), new DateTime(2019, 2, 28), new DateTime(2019, 3, 1)));
			Assert.False(DateTimeHelper.IsOverlap(new DateTime(2019, 2, 1), new DateTime(2019, 2, 28), new DateTime(2019, 3, 1), new DateTime(2019, 3, 5)));
		}

		[Fact]
		public void NaturalStringComparer_DigitsByValue()
		{
			var list = new[] { "абв123з", "Абв5б", "абв5а", "скв 10", "скв 9", "скв 009", null };
			var sorted = list.OrderBy(s => s, NaturalStringComparer.Default).ToArray();
			// null sorts first, and digit runs compare by value, so 5 precedes 123 and 9 precedes
			// 10. Letters compare without case.
			Assert.Equal(new[] { null, "абв5а", "Абв5б", "абв123з", "скв 9", "скв 009", "скв 10" }, sorted);
			Assert.True(NaturalStringComparer.Default.Compare("абв5б", "абв123з") < 0);
			Assert.Equal(0, NaturalStringComparer.Default.Compare("ABC", "abc"));
			Assert.Equal(0, NaturalStringComparer.Default.Compare(null, ""));
			// Passing true to the constructor makes the same pair compare the other way round.
			Assert.True(new NaturalStringComparer(true).Compare("абв5б", "абв123з") > 0);
		}

		[Fact]
		public void SmartNameEqualityComparer_LookAlikesPunctuationAndInclusion()
		{
			var c = SmartNameEqualityComparer.Default;
			// латинские "KM", "O" и кириллические "КМ", "О"
			Assert.True(c.Equals("KM-12 (OOO)", "км 12 ооо"));
			// Names that are equal must hash equally, or Distinct and dictionaries would split
			// them.
			Assert.Equal(c.GetHashCode("KM-12 (OOO)"), c.GetHashCode("км 12 ооо"));
			Assert.True(c.Equals("Буровая компания Восток", "Восток"));
			// имя, входящее в другое, совпадает и в хешируемых наборах
			Assert.Single(new[] { "Буровая компания Восток", "Восток" }.Distinct(c));
			Assert.False(c.Equals("Восток", "Запад"));
			Assert.False(c.Equals("Восток", null));
			Assert.True(c.Equals(null, null));
			// A name made only of punctuation matches nothing.
			Assert.False(c.Equals("---", "Восток"));
		}

		[Fact]
		public void IniFile_ReadWriteAndReread()
		{
			var fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
			File.WriteAllLines(fileName, new[]
			{
				"; комментарий",
				"[Sap]",
				"Name=Куст 5",
				"Count=12",
				"Flag=1",
				"Id=5b6bcb1b-0f1a-4b8e-9f0c-4cbd55f0bd33",
				"Kind=Friday",
				"Name=второе значение",
				"Key without value",
				"[Ois]",
				"A=B=C",
				"Spaced = с пробелами",
			});
			try
			{
				var ini = new IniFile(fileName);
				// Section and key lookup ignore case. The first of the two Name lines wins.
				Assert.Equal("Куст 5", ini.ReadString("sap", "NAME"));
				Assert.Equal("def", ini.ReadString("Sap", "Missing", "def"));
				// A missing key returns the given default, and a missing section returns null.
				Assert.Null(ini.ReadString("Missing", "Name"));
				Assert.Equal(12, ini.ReadValue<int>("Sap", "Count"));
				Assert.Equal(7, ini.ReadValue("Sap", "Missing", 7));
				Assert.True(ini.ReadValue<bool>("Sap", "Flag"));
				Assert.Equal(new Guid("5b6bcb1b-0f1a-4b8e-9f0c-4cbd55f0bd33"), ini.ReadValue<Guid>("Sap", "Id"));
				Assert.Equal(DayOfWeek.Friday, ini.ReadValue<DayOfWeek>("Sap", "Kind"));
				// A line without '=' reads as a key with an empty value.
				Assert.Equal("", ini.ReadString("Sap", "Key without value"));
				// Only the first '=' splits the key from the value, and spaces around both are
				// trimmed.
				Assert.Equal("B=C", ini.ReadString("Ois", "A"));
				Assert.Equal("с пробелами", ini.ReadString("Ois", "Spaced"));
				// ReadValue throws FormatException when the text does not parse.
				Assert.Throws<FormatException>(() => ini.ReadValue<int>("Sap", "Name"));

				ini.WriteValue("New", "Value", 3.5.ToString(System.Globalization.CultureInfo.InvariantCulture));
				ini.WriteValue("Sap", "Count", 13);
				// A new section goes after the existing ones, in file order.
				Assert.Equal(new[] { "Sap", "Ois", "New" }, ini.ReadSections().Keys.ToArray());
				ini.UpdateFile();

				// The re-read proves that UpdateFile persisted both the new section and the
				// changed Count.
				var again = new IniFile(fileName);
				Assert.Equal(13, again.ReadValue<int>("Sap", "Count"));
				Assert.Equal("3.5", again.ReadString("New", "Value"));
				Assert.Equal("Куст 5", again.ReadString("Sap", "Name"));
			}
			finally
			{
				File.Delete(fileName);
			}
		}

		[Fact]
		public void EnumerableHelper_EmptyIfNull()
		{
			Assert.Empty(crs.Common.EnumerableHelper.EmptyIfNull<int>(null));
			var a = new[] { 1 };
			Assert.Same(a, crs.Common.EnumerableHelper.EmptyIfNull(a));
		}

		[Fact]
		public void AuxData_MemberwiseEquality()
		{
			var id = Guid.NewGuid();
			// Make varies only the offset argument, so any inequality comes from that one field.
			CrsRefWellPlanAuxData Make(double? offset) =>
				new CrsRefWellPlanAuxData(id, "1", null, 1, 2, null, null, null, null, offset, true, 2, null);
			Assert.Equal(Make(1.5), Make(1.5));
			Assert.Equal(Make(1.5).GetHashCode(), Make(1.5).GetHashCode());
			Assert.NotEqual(Make(1.5), Make(2));
			Assert.False(Make(1.5).Equals("1"));

			var t = new DateTime(2020, 1, 1);
			FactOperation Op(float? p) => new FactOperation(id, "м", "к", "1", t, t, t, t, null, null, null, null, null, t, t, p, id);
			Assert.Equal(Op(10), Op(10));
			Assert.Equal(Op(10).GetHashCode(), Op(10).GetHashCode());
			Assert.NotEqual(Op(10), Op(null));

			Assert.Equal(new ClusterPlanAuxData(id, "к", null), new ClusterPlanAuxData(id, "к", null));
			// The records differ only in the last argument, null against an id.
			Assert.NotEqual(new ClusterPlanAuxData(id, "к", null), new ClusterPlanAuxData(id, "к", id));
			Assert.Equal(new LocalityPlanAuxData(id, "м", id).GetHashCode(), new LocalityPlanAuxData(id, "м", id).GetHashCode());
			Assert.NotEqual(new CompanyPlanAuxData(id, "а"), new CompanyPlanAuxData(id, "б"));
			Assert.Equal(new WorkPlanAuxData(id, "а"), new WorkPlanAuxData(id, "а"));
		}
	}
}
