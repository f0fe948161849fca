/*
 * Builds an Excel workbook that balances productive and non-productive drilling time per well and
 * per contractor service line. It has one sheet for wells drilling in the period and one for wells
 * finished in it. Each entry point picks well ids by state and hands them to the sheet builder.
 * The sheet builder reads wells, SAP transactions, contract file links and lost-time reasons from
 * one shared context, then writes two header rows and one row per well and contractor line. Both
 * the header builder and the row writer lay out a totals group and then one group per calendar
 * month, so the two loops must step months the same way to keep data under the right headings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Crs.Db;
using crs.Helpers;
using crs.model;
using crs.model.Reports;
using NLog;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using CodeJam.Collections;
using crs.Api;
using LinqToDB;

namespace crs.Reports
{
	[ReportGuid("447B3D10-D6DA-42E0-955E-D8D0DF15BB4E")]
	public class CrsБалансПвНпвПоПодрядчикам : CrsReportBase
	{
	    private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
		#region Public methods

		/// <summary>
		/// Report entry point. The "За период" sheet gets wells in drilling, with their time
		/// clipped to the period. The "По законченным" sheet gets drilled wells with all their
		/// time. Both sheets use the request's object filter and ru-RU month names.
		/// </summary>
		public override ReportInfo BuildReport(ReportBuilderArg args)
		{
			var workbook = new XSSFWorkbook();
			using (var ctx = CrsDataHelper.CreateWellsiteContext(null))
			{
				var uidGtms1 = GetGtmIds(ctx, Identity, args.DtMinInclusive, args.DtMaxExclusive, WellStateEnum.InDrilling, args.Objects, args.ObjectType);
				CreateContractorNpvSheet(Identity, workbook, "За период", ctx, uidGtms1, args.DtMinInclusive, args.DtMaxExclusive, "ru-RU", false);

				var uidGtms2 = GetGtmIds(ctx, Identity, args.DtMinInclusive, args.DtMaxExclusive, WellStateEnum.Drilled, args.Objects, args.ObjectType);
				CreateContractorNpvSheet(Identity, workbook, "По законченным", ctx, uidGtms2, args.DtMinInclusive, args.DtMaxExclusive, "ru-RU", true);
			}

			// The workbook is fully built before the context is disposed; the stream only turns it
			// into xlsx bytes.
			var ms = new MemoryStream();
			workbook.Write(ms);

			return new ReportInfo
			{
				Body = ms.ToArray(),
				Format = ".xlsx"
			};
		}

		/// <summary>
		/// Builds the same two sheets as the report entry point but without an object filter. The
		/// ids of each state are narrowed to the passed well ids, and month names follow the given
		/// culture name.
		/// </summary>
		public static byte[] CreatePvNpvByContractorsReport(IIdentity identity,
			Guid[] uidWells,
			DateTime tMin, DateTime tMax,
			string cultureName)
		{
			var wb = new XSSFWorkbook();
			using (var ctx = CrsDataHelper.CreateWellsiteContext(null))
			{
				{
					var uidGtms1 = GetGtmIds(ctx, identity, tMin, tMax, WellStateEnum.InDrilling);
					uidGtms1 = uidGtms1.Intersect(uidWells).ToArray();
					CrsHelper.WriteEntry(Log, "За период " + uidGtms1.Length + "скв.");
					CreateContractorNpvSheet(identity, wb, "За период", ctx, uidGtms1, tMin, tMax, cultureName, false);
				}

				var uidGtms2 = GetGtmIds(ctx, identity, tMin, tMax, WellStateEnum.Drilled);
				uidGtms2 = uidGtms2.Intersect(uidWells).ToArray();
				CrsHelper.WriteEntry(Log, "По законченным " + uidGtms2.Length + "скв.");
				CreateContractorNpvSheet(identity, wb, "По законченным", ctx, uidGtms2, tMin, tMax, cultureName, true);
				// The well counts logged for both sheets are flushed before the context closes.
				CrsHelper.FlushLog();
			}

			var ms = new MemoryStream();
			wb.Write(ms);
			return ms.ToArray();
		}
		#endregion
		#region Private methods

		/// <summary>
		/// Column indexes of the reference block, used in the second header row and in data rows.
		/// Договор is the last one, and time groups start right after it.
		/// </summary>
		enum Columns
		{
			Дзо,
			Месторождение,
			Куст,
			Скважина,
			ЦельБурения,
			НачалоБурения,
			ОкончаниеБурения,
			ТипСкважины,
			ПодтипСкважины,
			Подрядчик,
			ТипСервиса,
			Договор,
		}
		#region Workbook sheet building methods



		/// <summary>
		/// Writes one time group: the group name in row1 above the first new column, one root
		/// reason per column in row2, then the NPV, PV, total and NPV percent columns. The name
		/// cell is merged across root.Count + 4 columns, and the last column used is returned so
		/// the next group can follow it. Example: lastCell 11 with 5 reasons puts reasons in 12 to
		/// 16 and summaries in 17 to 20, merges 12 to 20 and returns 20.
		/// </summary>
		private static int CreateNpvHeaderGroup(ISheet sheet, IRow row1, int lastCell, string groupName, IList<REF_losttime_reason> root, IRow row2)
		{
			var npv = row1.CreateCell(lastCell + 1);
			npv.SetCellValue(groupName);
			for (var j = 0; j < root.Count; j++)
			{
				row2.CreateCell(lastCell + j + 1).SetCellValue(root[j].value);
			}
			lastCell += root.Count;
			row2.CreateCell(++lastCell).SetCellValue("Т НПВ, сут.");
			row2.CreateCell(++lastCell).SetCellValue("Т ПВ, сут.");
			row2.CreateCell(++lastCell).SetCellValue("Т Общее, сут.");
			row2.CreateCell(++lastCell).SetCellValue("НПВ, %");

			var region = new CellRangeAddress(row1.RowNum, row1.RowNum, npv.ColumnIndex,
				npv.ColumnIndex + root.Count + 3);
			sheet.AddMergedRegion(region);
			return lastCell;
		}

		/// <summary>
		/// Fills one sheet. uidGtms limits both the wells and the SAP rows. byDrilled switches from
		/// period-clipped time to the whole drilling time of drilled wells, which is booked in the
		/// month of drilling end.
		/// </summary>
		private static void CreateContractorNpvSheet(IIdentity identity, IWorkbook workbook, string sheetName, CrsContext ctx, Guid[] uidGtms, DateTime tMin, DateTime tMax, string cultureName, bool byDrilled)
		{
			// NPV Balance

			var isDeveloper = CrsDataHelper.IsDeveloper(identity);

			var sheet = workbook.CreateSheet(sheetName);
			
			// Maps each lost-time reason to its root reason, so detailed reasons add up under the
			// top-level header columns.
			var rltr2Root = CrsDataHelper.CreateLostTimeReason2RootReasonMap(ctx);

			var wellInfos = CrsDataHelper.GetWellInfos(ctx, withInnerData: true);
			if (uidGtms != null)
				wellInfos = wellInfos.Where(f => uidGtms.Contains(f.VelnenixGtmId)).ToArray();

		    if (byDrilled)
		    {
		        wellInfos = wellInfos.Drilled(tMin, tMax).ToArray();
		    }

			var sapTransactionTable = CrsDataHelper.GetTableSapTransaction(ctx);
			var contractorDetails = from st in sapTransactionTable
									where uidGtms.Contains(st.uidVelnenixGtm.Value)
									select new
									{
										uidVelnenixGtm = st.uidVelnenixGtm.Value,
										st.ContractorName,
										st.InternalContract,
										calculatedCategory = st.calculatedCategory,
										st.calculatedSubCategory,
									};

			// Distinct SAP rows per GTM, later searched by calculation subcategory when the
			// contract column is filled. A GTM with no rows gives an empty sequence from the
			// lookup.
			var uidWells2DetailTable = contractorDetails.Distinct().ToList()
				.Select(_ => new { _.uidVelnenixGtm, _.InternalContract, UidSubSet = _.calculatedSubCategory })
				.ToLookup(_ => _.uidVelnenixGtm);
			
			// Maps contract id to document link. Ids are normalized the same way as SAP internal
			// contracts below so the two can match, and when ids collide after normalization the
			// first link is kept.
			var contractorContractMap = ctx.GetTable<CRS_doc_contract>()
				.Join(ctx.GetTable<CRS_doc_object>(), _ => _.dbid, _ => _.dbid, (dc, dobj) => new { dc, dobj })
				.Where(_ => _.dobj.fileLink != null)
				.Select(_ => new { ExternalId = _.dc.externalID, _.dobj.fileLink })
				.ToList()
				.Select(_ => new { ExternalId = CrsIntegrationHelper.NormalizeContractId(_.ExternalId), _.fileLink })
				.DistinctBy(_ => _.ExternalId)
				.ToDictionary(_ => _.ExternalId, _ => _.fileLink);
			 
			// Top-level lost-time reasons sorted by name. Their order fixes the reason columns in
			// every group and the order in which values are written in each row.
			var headerNpvRoot = ctx.GetTable<REF_losttime_reason>()
				.Where(f => f.uidParent == null)
				.OrderBy(f => f.value)
				.Select(f => new REF_losttime_reason { dbid = f.dbid, value = f.value, uidParent = f.uidParent })
				.ToList();

			var firstRow = sheet.CreateRow(0);
			var secondRow = sheet.CreateRow(1);

			secondRow.CreateCell((int)Columns.Дзо).SetCellValue("ДО");
			secondRow.CreateCell((int)Columns.Месторождение).SetCellValue("Месторождение");
			secondRow.CreateCell((int)Columns.Куст).SetCellValue("Куст");
			secondRow.CreateCell((int)Columns.Скважина).SetCellValue("Скважина");
			secondRow.CreateCell((int)Columns.ЦельБурения).SetCellValue("Цель бурения");
			secondRow.CreateCell((int)Columns.НачалоБурения).SetCellValue("Начало бурения");
			secondRow.CreateCell((int)Columns.ОкончаниеБурения).SetCellValue("Окончание бурения");

			secondRow.CreateCell((int)Columns.ТипСкважины).SetCellValue("Тип скважины");
			secondRow.CreateCell((int)Columns.ПодтипСкважины).SetCellValue("Подтип скважины");
			secondRow.CreateCell((int)Columns.Подрядчик).SetCellValue("Подрядчик");
			secondRow.CreateCell((int)Columns.ТипСервиса).SetCellValue("Тип сервиса");
			secondRow.CreateCell((int)Columns.Договор).SetCellValue("Договор");

			var main = firstRow.CreateCell((int)Columns.Дзо);
			main.SetCellValue("Справочные данные");

			var region = new CellRangeAddress(firstRow.RowNum, firstRow.RowNum, (int)Columns.Дзо, (int)Columns.Договор);
			sheet.AddMergedRegion(region);

			// lastCell tracks the last header column written; each new group is appended after it.
			var lastCell = (int)Columns.Договор;

			lastCell = CreateNpvHeaderGroup(sheet, firstRow, lastCell, "Итого", headerNpvRoot, secondRow);
			// Width of one group: the root count plus the four summary columns. Data rows use it
			// to skip a whole month group.
			var headerNpvLength = lastCell - (int)Columns.Договор;

			var cultureInfo = CultureInfo.GetCultureInfo(cultureName);
			// One group per month, stepping from tMin while before tMax. For example, tMin 15
			// January and tMax 1 April give January, February and March. The row loop below
			// repeats this same stepping.
			for (var tCur = tMin; tCur < tMax; tCur = tCur.AddMonths(1))
			{
				var groupName = cultureInfo.DateTimeFormat.MonthNames[tCur.Month - 1] + " " + tCur.Year;
				lastCell = CreateNpvHeaderGroup(sheet, firstRow, lastCell, groupName, headerNpvRoot, secondRow);
			}

			var style1 = workbook.CreateCellStyle();
			style1.DataFormat = HSSFDataFormat.GetBuiltinFormat("0.00");

			// сбор информации по компаниям

			// контрагенты с SAP нормы
			var vCompanyTable = CrsDataHelper.GetCompaniesFromCache(ctx);
			// Only the drilling calculation set is used to match service lines to SAP
			// subcategories; Single throws unless exactly one set matches.
			var tblSapCalculationSet = TblSapCalculationSet.DefaultSets.Single(f => f.dbid == TblSapCalculationSet.Бурение);

			// Maps company id to its short name (or full name when there is no short one) and its
			// parent company. These drive the contractor names and the parent matching of NPV
			// causers.
			var contractorMap = vCompanyTable.ToDictionary(f => f.dbid, f => new { name = f.abbrName ?? f.name, f.uidParent});

			var lineMap = ctx.REF_company_line.Select(f => new { f.dbid, f.value }).ToDictionary(f => f.dbid, f => f.value);


	        var dtStyle = workbook.CreateCellStyle();
	        IDataFormat format = workbook.CreateDataFormat();
	        dtStyle.DataFormat = format.GetFormat("DD.MM.YYYY HH:mm:ss");

	        // Data rows start after the two header rows.
	        var i = 2;
			foreach (var wellInfo in wellInfos.OrderBy(t => t.DzoShortName).ThenBy(t => t.LocalityName).ThenBy(t => t.ClusterName).ThenBy(t => t.WellName).ToList())
			{
				var uidContractorLines = wellInfo.LineContractors;
				// One candidate row per distinct contractor and service line pair recorded for the
				// well. A contractor missing from the company map gets a null name.
				var contractorLines = uidContractorLines.SelectMany(g => g.Select(f => new
				{
					contractorName = contractorMap.GetValueOrDefault(f)?.name,
					lineName = lineMap.CrsGetValueOrDefault(g.Key),
					uidContractor = (Guid?)f,
					uidLine = (Guid?)g.Key,
					uidParent = contractorMap.GetValueOrDefault(f)?.uidParent
				}))
					.DistinctBy(f => new { f.uidContractor, f.uidLine })
					.ToList();

				// Finished wells take all their NPV items; period wells take only those inside
				// tMin to tMax.
				var npvItems = byDrilled ? wellInfo.GetNpvItems().ToArray() : wellInfo.GetNpvItems(tMin, tMax).ToArray();
				// Makes sure every causer company and line pair in the NPV has a row. Only when
				// both causer ids are set, the pair goes to the first listed line that either
				// matches it exactly or has the causer as its parent company. Otherwise a row with
				// fallback names is appended, so unknown or undistributed NPV still shows up.
				foreach (var wellNpv in npvItems.DistinctBy(f => new { f.CauserCompanyId, f.CauserCompanyLineId }))
				{
					var found = contractorLines.FirstOrDefault(f =>
					{
						if (wellNpv.CauserCompanyId != null && wellNpv.CauserCompanyLineId != null)
						{
							if (f.uidContractor == wellNpv.CauserCompanyId && f.uidLine == wellNpv.CauserCompanyLineId) return true;
							return f.uidParent == wellNpv.CauserCompanyId;
						}
						return false;
					});
					if (found == null)
					{
						var contractorName = contractorMap.CrsGetValueOrDefault(wellNpv.CauserCompanyId ?? Guid.Empty)?.name ??
											 "Не указано в СМБ";
						var lineName = lineMap.CrsGetValueOrDefault(wellNpv.CauserCompanyLineId ?? Guid.Empty) ??
									   "Нераспределенное НПВ";
						found = new
						{
							contractorName ,
							lineName,
							uidContractor = wellNpv.CauserCompanyId,
							uidLine = wellNpv.CauserCompanyLineId,
							uidParent = (Guid?)null,
						};
						contractorLines.Add(found);
					}
				}

				

				// Rows of one well are sorted by contractor name, then by line name.
				foreach (var wellContractorLine in contractorLines.OrderBy(t=>t.contractorName).ThenBy(t=>t.lineName).ToList())
				{
					var npvRow = sheet.CreateRow(i++);

					npvRow.CreateCell((int)Columns.Дзо).SetCellValue(wellInfo.DzoShortName);
					npvRow.CreateCell((int)Columns.Месторождение).SetCellValue(wellInfo.LocalityName);
					npvRow.CreateCell((int)Columns.Куст).SetCellValue(wellInfo.ClusterName);
					npvRow.CreateCell((int)Columns.Скважина).SetCellValue(wellInfo.WellName);
					npvRow.CreateCell((int)Columns.ЦельБурения).SetCellValue(wellInfo.DrillType.GetEnumDisplayName());

					var drillBeginCell = npvRow.CreateCell((int)Columns.НачалоБурения);
					drillBeginCell.SetCellValue(wellInfo.DrillBegin);
					drillBeginCell.CellStyle = dtStyle;
					var drillEndCell = npvRow.CreateCell((int)Columns.ОкончаниеБурения);
					drillEndCell.SetCellValue(wellInfo.DrillEnd);
					drillEndCell.CellStyle = dtStyle;
					npvRow.CreateCell((int)Columns.ТипСкважины).SetCellValue(wellInfo.Dn7WellType.GetEnumDisplayName());
					npvRow.CreateCell((int)Columns.ПодтипСкважины).SetCellValue(GetDn7DisplayName(wellInfo.Dn7WellType, wellInfo.Dn7Code));

					npvRow.CreateCell((int)Columns.Подрядчик).SetCellValue(wellContractorLine.contractorName);
					npvRow.CreateCell((int)Columns.ТипСервиса).SetCellValue(wellContractorLine.lineName);
					// The contract cell is filled only when the line belongs to a subset of the
					// drilling set and the well's SAP rows have that subcategory with an internal
					// contract. A hyperlink is added only when a non-blank document link exists
					// for the normalized contract id.
					if (wellContractorLine.uidLine != null)
					{
						var subSet = tblSapCalculationSet
							.Sets.FirstOrDefault(f => f.uidCompanyLine?.Contains(wellContractorLine.uidLine.Value) ?? false);
						if (subSet != null)
						{
							var contractDetail = uidWells2DetailTable[wellInfo.VelnenixGtmId].FirstOrDefault(f => f.UidSubSet == subSet.dbid);

                            if (contractDetail?.InternalContract != null)
							{
								var cell = npvRow.CreateCell((int)Columns.Договор);
								var contractId = CrsIntegrationHelper.NormalizeContractId(contractDetail.InternalContract);
								var extLink = contractorContractMap.CrsGetValueOrDefault(contractId);
								if (!string.IsNullOrWhiteSpace(extLink))
								{
									var link = new XSSFHyperlink(HyperlinkType.Url)
									{
										Label = contractDetail.InternalContract,
										Address = extLink
									};
									if (!string.IsNullOrWhiteSpace(link.Address))
										cell.Hyperlink = link;
								}

								cell.SetCellValue(contractDetail.InternalContract);
							}
						}
					}

						
					// NPV items booked on this row are those with its exact contractor and line
					// pair, plus items with no exact pair in the well whose causer is the parent
					// of this row, when this is the first listed line with that parent. This is
					// the same line the pass above chose, so each item is counted on one row of
					// the well.
					var timesNpvGroupByRoot = npvItems.Where(f =>
						wellContractorLine.uidContractor == f.CauserCompanyId && wellContractorLine.uidLine == f.CauserCompanyLineId ||
						!contractorLines.Any(c => c.uidContractor == f.CauserCompanyId && c.uidLine == f.CauserCompanyLineId) &&
						contractorLines.First(c => c.uidParent == f.CauserCompanyId) == wellContractorLine).ToArray();

					var j = (int)Columns.Договор;
					foreach (var t in headerNpvRoot)
					{
						// Days per root reason: seconds are summed and divided by 86400, so 43200
						// s gives 0.5.
						var duration = timesNpvGroupByRoot.Where(f => t.dbid == rltr2Root.CrsGetValueOrDefault(f.LostTimeReasonId))
							.Sum(f => f.Duration) / (24.0 * 60 * 60);
						var cell = npvRow.CreateCell(++j);
						cell.CellStyle = style1;
						cell.SetCellValue(duration);
					}

                    // Total time comes from the well's own month data, not from this line, so PV
                    // is the well's time minus this row's NPV. Example: 10 days in total with 2.5
                    // days of NPV give 7.5 days of PV and 25 percent NPV. A zero total writes 0
                    // percent instead of dividing.
                    double allDuration;
					if (byDrilled)
					{
                        allDuration = TimeSpan.FromSeconds(wellInfo.MonthData().Sum(f => f.Duration)).TotalDays;
					}
					else
					{
					    allDuration = TimeSpan.FromSeconds(wellInfo.MonthData(tMin, tMax).Sum(f => f.Duration)).TotalDays;
					}
				    var npvDuration = timesNpvGroupByRoot.Sum(f => f.Duration) / (24.0 * 60 * 60);
					var pvDuration = allDuration - npvDuration;

					npvRow.CreateCellWithStyle(++j, style1).SetCellValue(npvDuration);
					npvRow.CreateCellWithStyle(++j, style1).SetCellValue(pvDuration);
					npvRow.CreateCellWithStyle(++j, style1).SetCellValue(allDuration);
					npvRow.CreateCellWithStyle(++j, style1).SetCellValue(!allDuration.IsZero() ? (npvDuration * 100 / allDuration) : 0);

					// Month groups mirror the header loop. For finished wells, only the month
					// holding DrillEnd gets values. Other months are skipped by advancing j a
					// whole group width, so later cells stay under their headings.
					for (var t1 = tMin; t1 < tMax; t1 = t1.AddMonths(1))
					{
						var t2 = t1.AddMonths(1);
						if (byDrilled)
						{
							if (!(wellInfo.DrillEnd >= t1 && wellInfo.DrillEnd < t2))
							{
								j += headerNpvLength;
								continue;
							}
						}

						// For finished wells, the month takes all of the row's NPV and the well's
						// whole month data. For period wells, both are cut to the range from t1 up
						// to t2.
						var timesNpvGroupByRootMonth = timesNpvGroupByRoot.ToArray();
						if (!byDrilled)
						{
							timesNpvGroupByRootMonth = timesNpvGroupByRootMonth
								.Where(f => f.Date >= t1 && f.Date < t2).ToArray();
						}

						foreach (var t in headerNpvRoot)
						{
							var duration = timesNpvGroupByRootMonth.Where(f => t.dbid == rltr2Root.CrsGetValueOrDefault(f.LostTimeReasonId))
								.Sum(f => f.Duration) / (24.0 * 60 * 60);

							var dataCell = npvRow.CreateCell(++j);
							dataCell.CellStyle = style1;
							dataCell.SetCellValue(duration);
						}

					    double monthDuration;
						if (byDrilled)
						{
                            monthDuration = TimeSpan.FromSeconds(wellInfo.MonthData().Sum(f => f.Duration)).TotalDays;
						}
						else
						{
						    monthDuration = TimeSpan.FromSeconds(wellInfo.MonthData(t1, t2).Sum(f => f.Duration)).TotalDays;
						}
						npvDuration = timesNpvGroupByRootMonth.Sum(f => f.Duration) / (24.0 * 60 * 60);
						pvDuration = monthDuration - npvDuration;

						npvRow.CreateCellWithStyle(++j, style1).SetCellValue(npvDuration);
						npvRow.CreateCellWithStyle(++j, style1).SetCellValue(pvDuration);
						npvRow.CreateCellWithStyle(++j, style1).SetCellValue(monthDuration);
						npvRow.CreateCellWithStyle(++j, style1).SetCellValue(!monthDuration.IsZero() ? (npvDuration * 100 / monthDuration) : 0.0);
					}
				}
			}
		}
		#endregion

		#endregion
	}
}
