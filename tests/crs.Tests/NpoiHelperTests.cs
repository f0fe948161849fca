/*
 * Checks the NPOI helper extensions on both xlsx (XSSF) and xls (HSSF). Values are written through
 * typed SetCellValue overloads, taken as a TypeCode or a nullable value, and the workbook is saved
 * and reloaded. The getters, addressed by index, column letter or A1 address, are then read back.
 * Missing rows, missing cells and type mismatches give null instead of throwing.
 */
using System;
using System.IO;
using crs.Helpers;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace crs.Tests
{
	public class NpoiHelperTests
	{
		/// <summary>
		/// The second argument keeps the stream open, so it can be rewound and reopened in the same
		/// format. The asserts therefore read what the saved file actually holds.
		/// </summary>
		static IWorkbook RoundTrip(IWorkbook wb)
		{
			using (var ms = new MemoryStream())
			{
				wb.Write(ms, true);
				ms.Position = 0;
				return wb is XSSFWorkbook ? (IWorkbook) new XSSFWorkbook(ms) : new HSSFWorkbook(ms);
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void TypedValuesWrittenAndRead(bool xlsx)
		{
			IWorkbook wb = xlsx ? (IWorkbook) new XSSFWorkbook() : new HSSFWorkbook();
			var sheet = wb.CreateSheet("Лист");
			var dateStyle = wb.CreateCellStyle();
			dateStyle.DataFormat = wb.CreateDataFormat().GetFormat("dd.MM.yyyy");
			var row = sheet.CreateRow(2);
			row.CreateCellWithStyle(0, dateStyle).SetCellValue(TypeCode.DateTime, new DateTime(2020, 5, 17));
			row.CreateCell(1).SetCellValue(TypeCode.Decimal, 12.5m);
			row.CreateCell(2).SetCellValue(TypeCode.Int64, 42L);
			row.CreateCell(3).SetCellValue(TypeCode.String, "скв. 101");
			// A null string is written so that it reads back as null.
			row.CreateCell(4).SetCellValue(TypeCode.String, null);
			row.CreateCell(5).SetCellValue((double?) 3.25);
			row.CreateCell(6).SetCellValue((int?) null);
			row.CreateCellWithStyle(7, dateStyle).SetCellValue((DateTime?) new DateTime(2021, 1, 2));
			// A Guid is stored as text, so the cell is read through StringCellValue.
			row.CreateCell(8).SetCellValue((Guid?) Guid.Empty);

			sheet = RoundTrip(wb).GetSheetAt(0);
			row = sheet.GetRow(2);
			// The date style written through CreateCellWithStyle survives the save and reload.
			Assert.Equal(dateStyle.DataFormat, row.GetCell(0).CellStyle.DataFormat);
			Assert.Equal(new DateTime(2020, 5, 17), row.GetDateTimeCellValue(0));
			Assert.Equal(12.5, row.GetNumericCellValue(1));
			// "C3" is row index 2, column index 2. The same numeric cell read as a string gives
			// "42".
			Assert.Equal(42, sheet.GetNumericCellValue("C3"));
			Assert.Equal("42", sheet.GetStringCellValue("C3"));
			Assert.Equal("скв. 101", row.GetStringCellValue(3));
			Assert.Equal("скв. 101", sheet.GetStringValue(2, 3));
			Assert.Null(row.GetStringCellValue(4));
			// A row cell can also be addressed by its column letter alone.
			Assert.Equal(3.25, row.GetNumericCellValue("F"));
			Assert.Null(row.GetNumericCellValue(6));
			Assert.Equal(new DateTime(2021, 1, 2), row.GetDateTimeCellValue(7));
			Assert.Equal(Guid.Empty.ToString(), sheet.GetCell("I3").StringCellValue);
			// Reading a text cell as a date gives null rather than an exception.
			Assert.Null(row.GetDateTimeCellValue(3));

			// пустые и отсутствующие ячейки
			Assert.Null(sheet.GetStringValue(10, 0));
			Assert.Null(sheet.GetStringValue(2, 20));
			Assert.Null(sheet.GetCell("A50"));
			Assert.Null(sheet.GetNumericCellValue("Z50"));
			Assert.Null(sheet.GetStringCellValue("Z50"));
			Assert.Null(row.GetNumericCellValue(20));
			Assert.Null(row.GetDateTimeCellValue(20));
		}

		[Fact]
		public void FormulaAndErrorCells()
		{
			var wb = new XSSFWorkbook();
			var row = wb.CreateSheet().CreateRow(0);
			row.CreateCell(0).SetCellValue(2);
			row.CreateCell(1).SetCellFormula("A1*3");
			row.CreateCell(2).SetCellErrorValue(FormulaError.DIV0.Code);
			// EvaluateAll stores the formula result, so reading the formula cell as a string gives
			// "6". The #DIV/0! error cell reads as null.
			wb.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
			Assert.Equal("6", row.GetStringCellValue(1));
			Assert.Null(row.GetStringCellValue(2));
		}
	}
}
