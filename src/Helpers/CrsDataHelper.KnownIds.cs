/*
 * Resolves an id to its chain of four levels in a hierarchy table and holds fixed ids for
 * structure levels, work complex types and organizations. GetNpvTupleWithIds scans RltrTable rows,
 * each holding an id and a value per level, and returns the chain from the deepest level where the
 * id appears. The id holders are private, so only code inside the partial class CrsDataHelper can
 * read them. RltrTable also gives a cached set of its row's ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using System.Security.AccessControl;
using LinqToDB;
using CodeJam;

namespace crs.Helpers
{
	public static partial class CrsDataHelper
	{
		/// <summary>
		/// Levels are tried deepest first, so an id found as L4 in one row and as L1 in another
		/// resolves through the L4 row; within a level the first row in list order wins. With eight
		/// arguments Tuple.Create puts the last value into Rest, so L4Value is read as Item8 via a
		/// Tuple&lt;string&gt;.
		/// </summary>
		public static Tuple<Guid, string, Guid, string, Guid, string, Guid, Tuple<string>> GetNpvTupleWithIds(this IList<RltrTable> rltrTable, Guid guid)
		{
			var u4 = rltrTable.FirstOrDefault(f => f.L4Dbid == guid);
			if (u4 != null)
				return Tuple.Create(u4.L1Dbid, u4.L1Value, u4.L2Dbid, u4.L2Value, u4.L3Dbid, u4.L3Value, u4.L4Dbid, u4.L4Value);
			var u3 = rltrTable.FirstOrDefault(f => f.L3Dbid == guid);
			if (u3 != null)
				return Tuple.Create(u3.L1Dbid, u3.L1Value, u3.L2Dbid, u3.L2Value, u3.L3Dbid, u3.L3Value, u3.L4Dbid, u3.L4Value);
			var u2 = rltrTable.FirstOrDefault(f => f.L2Dbid == guid);
			// For a level-2 match, the L3 and L4 slots repeat the L2 id and value, so callers
			// always get eight filled slots.
			if (u2 != null)
				return Tuple.Create(u2.L1Dbid, u2.L1Value, u2.L2Dbid, u2.L2Value, u2.L2Dbid, u2.L2Value, u2.L2Dbid, u2.L2Value);
			var u1 = rltrTable.FirstOrDefault(f => f.L1Dbid == guid);
			if (u1 != null)
				return Tuple.Create(u1.L1Dbid, u1.L1Value, u1.L1Dbid, u1.L1Value, u1.L1Dbid, u1.L1Value, u1.L1Dbid, u1.L1Value);
			// Reached for an empty list or an id that appears in no row at any level.
			throw new ArgumentOutOfRangeException(nameof(guid));
		}

		/// <summary>
		/// Ids for levels of the structure hierarchy, in the order company, fields, cluster, well,
		/// gtm.
		/// </summary>
		private static class v_company_structure
		{
			public static readonly Guid company = new Guid("10830B99-F298-4C99-AD7D-9D4EA6FE2D93");
			public static readonly Guid Field = new Guid("8b220287-2a60-461e-834c-6a09052514b0");
			public static readonly Guid OilField = new Guid("50b277dd-d2f8-45a9-8165-7b19e3016731");
			public static readonly Guid well_cluster = new Guid("563A4864-5EE3-4BAB-98BA-000667A90761");
			public static readonly Guid well = new Guid("FA3FED01-3CA5-417C-B7C3-8FBDE57B40B7");
			public static readonly Guid gtm = new Guid("017864EE-A0F5-4855-9C56-D796E034C652");
		}

		private static class ref_complex
		{
			public static readonly Guid INITIALIZATION_WORK = new Guid("9341aa30-f9c0-4839-864c-1c96b4a46945");
			public static readonly Guid БУРЕНИЕ = new Guid("902dd97f-d2e3-43ca-9db8-ab45464bfd9f");
			public static readonly Guid ВЫШКОМОНТАЖНЫЕ_РАБОТЫ = new Guid("ef777ce6-505f-4b62-bbf8-0d2d91021960");
			public static readonly Guid ИСПЫТАНИЕ = new Guid("864d9acb-7187-4377-8021-986f20f9165f");
			/// <summary>
			/// Holds the same Guid as ОЖИДАНИЕ, so comparing against either gives the same result.
			/// </summary>
			[Obsolete("Используем ОЖИДАНИЕ. Консервация задается отдельным типом комлекса")]
			public static readonly Guid ОЖИДАНИЕ_И_КОНСЕРВАЦИЯ = new Guid("6f2158d3-d077-49a1-bff1-71bab96373f7");
			public static readonly Guid ОЖИДАНИЕ = new Guid("6f2158d3-d077-49a1-bff1-71bab96373f7");
			public static readonly Guid ОРГАНИЗАЦИОННЫЕ_РАБОТЫ = new Guid("82588bc2-15ed-4eab-98e9-35f9e7c112e4");
			public static readonly Guid ПОДГОТОВИТЕЛЬНЫЕ_РАБОТЫ_К_БУРЕНИЮ_СКВАЖИНЫ = new Guid("73eb9016-0124-4c8e-8132-11e47b1824f0");
			public static readonly Guid ЭКСПЛУАТАЦИЯ = new Guid("49B0F5F4-6205-4C13-8799-94641C506053");
			public static readonly Guid ПЕРЕДВИЖКА = new Guid("DF0939F5-1C84-4695-8092-009DC6216C7C");
			public static readonly Guid Ликвидация = new Guid("E843E6FC-207D-4E66-A786-04B01D9F67D6");
			public static readonly Guid Консервация = new Guid("8CA9683F-E1E1-422A-AA84-E58F12AB5E20");

		}

		/// <summary>
		/// Ids of organizations; each is parsed once when the nested class is first used.
		/// </summary>
		private static class company
		{
			public static readonly Guid PeldaNia = Guid.Parse("6C6FFC73-F451-47E6-9C2E-8AB7C327E434");
			public static readonly Guid PeldaniaОренбург = Guid.Parse("65BA3794-6B62-4ABC-9393-FBEC2687FEDD");
			public static readonly Guid PeldaniaRenvanex = Guid.Parse("466D752E-577E-4CAA-BBA6-F5B5DCB60661");
			public static readonly Guid PeldaniaАнгара = Guid.Parse("82C40D33-9031-4DD8-A0DD-780556FE550B");
			public static readonly Guid PeldaniaВосток = Guid.Parse("EC6E7C71-C15A-40DE-ACBB-831A819B2005");
			public static readonly Guid PeldaniaНовыйПорт = Guid.Parse("89C7F1D8-0444-4461-9376-5B5185CCB6CE");
			public static readonly Guid PeldaniaХантос = Guid.Parse("994CFE78-6DA9-4C8C-B64D-E5BD615C1F30");
			public static readonly Guid PeldaniaМуравленко = Guid.Parse("C595159E-E644-4EA9-85A4-B6B461DDC3A3");
			public static readonly Guid PeldaniaQuamelor = Guid.Parse("DA33D4C5-FD85-49BF-8CF7-D7C89F051611");
			public static readonly Guid PeldaniaШельф = Guid.Parse("9A7C82B2-4021-4927-B7A6-36409FC8FA71");
			public static readonly Guid PeldaniaGalnelioSellazo = Guid.Parse("5D4B4EB7-BBB3-4672-82C4-0FD63EB9EED9");

			/// <summary>
			/// These arrays are public and not readonly, so code that can reach them may replace or
			/// edit their elements.
			/// </summary>
			public static Guid[] ТекущиеАктивы = {
				PeldaniaВосток, PeldaniaМуравленко, PeldaniaRenvanex, PeldaniaОренбург, PeldaniaХантос
			};

			/// <summary>
			/// Contains the five ids of ТекущиеАктивы plus PeldaniaНовыйПорт.
			/// </summary>
			public static Guid[] ЦерераОргОбъем =
			{
				PeldaniaВосток, PeldaniaМуравленко, PeldaniaRenvanex, PeldaniaОренбург, PeldaniaХантос, PeldaniaНовыйПорт
			};

		}

		/// <summary>
		/// One row of the hierarchy: an id and a display value for each of four levels.
		/// </summary>
		public class RltrTable
		{
			/// <summary>
			/// Filled on the first read of RowGuids and never reset.
			/// </summary>
			ICollection<Guid> _RowGuids;

			public Guid L1Dbid;
			public string L1Value;
			public Guid L2Dbid;
			public string L2Value;
			public Guid L3Dbid;
			public string L3Value;
			public Guid L4Dbid;
			public string L4Value;

			public ICollection<Guid> RowGuids
			{
				get
				{
					if (_RowGuids == null)
					{
						// Built from the field values at the time of the first read; later changes
						// to the L*Dbid fields do not show up. Equal ids collapse, so a row with
						// L3Dbid equal to L4Dbid gives a set of three.
						_RowGuids = new HashSet<Guid>(new[]
						{
							L1Dbid, L2Dbid, L3Dbid, L4Dbid
						});
					}

					return _RowGuids;
				}
			}
		}
	}
}
