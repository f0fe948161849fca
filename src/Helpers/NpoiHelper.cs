/*
 * Extension methods over NPOI rows, cells and sheets that write typed values into cells and read
 * them back as nullable strings, dates and numbers. Writers pick NPOI's date, double or string
 * setter from a TypeCode. Readers return null for missing or blank cells. Address-based helpers
 * parse an A1-style reference into zero-based row and column indexes and delegate to the
 * index-based readers.
 */
using System;
using System.Globalization;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace crs.Helpers
{
	public static class NpoiHelper
	{
		/// <summary>
		/// Creates the cell and applies the given style, returning the cell so a value setter can
		/// follow.
		/// </summary>
		public static ICell CreateCellWithStyle(this IRow row, int nCell, ICellStyle cellStyle)
		{
			var cell = row.CreateCell(nCell);
			cell.CellStyle = cellStyle;
			return cell;
		}

		/// <summary>
		/// Null leaves the cell untouched. Integer and floating types both become doubles because
		/// numeric cells hold doubles. Anything else, such as a Boolean, is written as its ToString
		/// text, e.g. "True".
		/// </summary>
		public static void SetCellValue(this ICell cell, TypeCode typeCode, object value)
		{
			if (value == null)
				return;

			switch (typeCode)
			{
				case TypeCode.DateTime:
					cell.SetCellValue(Convert.ToDateTime(value));
					break;
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					cell.SetCellValue(Convert.ToDouble(value));
					break;
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
					cell.SetCellValue(Convert.ToDouble(value));
					break;
				default:
					cell.SetCellValue(value.ToString());
					break;
			}
		}

		/// <summary>
		/// Same mapping as the TypeCode overload, but the code comes from T, so callers need not
		/// pass it.
		/// </summary>
		public static void SetCellValue<T>(this ICell cell, T? value) where T : struct
		{
			if (value == null)
				return;

			switch (Type.GetTypeCode(typeof(T)))
			{
				case TypeCode.DateTime:
					cell.SetCellValue(Convert.ToDateTime(value));
					break;
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					cell.SetCellValue(Convert.ToDouble(value));
					break;
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
					cell.SetCellValue(Convert.ToDouble(value));
					break;
				default:
					cell.SetCellValue(value.ToString());
					break;
			}
		}

		public static string GetStringValue(this ISheet sheet, int nRow, int nCol)
		{
			var row = sheet.GetRow(nRow);
			if (row == null)
				return null;

			var cell = row.GetCell(nCol);
			if (cell == null)
				return null;

			return cell.GetStringCellValue();
		}

		public static string GetStringCellValue(this IRow row, int nCell)
		{
			return row.GetCell(nCell).GetStringCellValue();
		}

		public static string GetStringCellValue(this ICell cell)
		{
			// A blank cell's ToString is empty, so blank and missing cells both yield null.
			if (cell == null || string.IsNullOrEmpty(cell.ToString()))
				return null;

			if (cell.CellType == CellType.Error)
				return null;

			// Invariant culture keeps 1.5 as "1.5" whatever the machine locale.
			if (cell.CellType == CellType.Numeric)
				return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);

			// For formulas the cached string result is tried first; if it throws, the numeric
			// result is used, and if that also throws, the method returns null.
			if (cell.CellType == CellType.Formula)
			{
				try
				{
					return cell.StringCellValue;
				}
				catch (Exception)
				{
					try
					{
						return cell.NumericCellValue.ToString(CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						return null;
					}
				}
			}
			return cell.StringCellValue;
		}

		public static DateTime? GetDateTimeCellValue(this IRow row, int nCell)
		{
			var cell = row.GetCell(nCell);
			if (cell == null || string.IsNullOrEmpty(cell.ToString()))
				return null;

			// Any exception from DateCellValue becomes null, as do results equal to
			// DateTime.MinValue or MaxValue.
			try
			{
				// ReSharper disable once ImpureMethodCallOnReadonlyValueField
				return (cell.DateCellValue > DateTime.MinValue) && (cell.DateCellValue < DateTime.MaxValue) ? cell.DateCellValue : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static double? GetNumericCellValue(this IRow row, int nCell)
		{
			var cell = row.GetCell(nCell);
			if (cell == null || string.IsNullOrEmpty(cell.ToString()))
				return null;

			return cell.NumericCellValue;
		}

		public static double? GetNumericCellValue(this IRow row, string nameColumn)
		{
			// Appends the one-based row number to the column letters. For example, RowNum 4 and
			// "C" give "C5", whose FirstColumn is 2.
			var cellAddr = CellRangeAddress.ValueOf(nameColumn + (row.RowNum + 1));
			return row.GetNumericCellValue(cellAddr.FirstColumn);
		}

		public static ICell GetCell(this ISheet sheet, string cellAddress)
		{
			// "B3" parses to FirstRow 2 and FirstColumn 1. A missing row yields null through the
			// null-conditional call.
			var cell = CellRangeAddress.ValueOf(cellAddress);
			var row = sheet.GetRow(cell.FirstRow);
			return row?.GetCell(cell.FirstColumn);
		}

		public static double? GetNumericCellValue(this ISheet sheet, string cellAddress)
		{
			var cell = CellRangeAddress.ValueOf(cellAddress);
			var row = sheet.GetRow(cell.FirstRow);
			return row?.GetNumericCellValue(cell.FirstColumn);
		}

		public static string GetStringCellValue(this ISheet sheet, string cellAddress)
		{
			var cell = CellRangeAddress.ValueOf(cellAddress);
			var row = sheet.GetRow(cell.FirstRow);
			return row?.GetStringCellValue(cell.FirstColumn);
		}
	}
}
