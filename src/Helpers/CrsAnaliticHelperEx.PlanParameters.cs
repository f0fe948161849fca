/*
 * Extension helpers over CrsContext that build contractor lists and fill plan-trend values on a
 * well card. The physical and financial entry points first resolve the cached well for a GTM id
 * through IsVelnenixWellMissingFromCache. They then hand it to FillPhysicalParams or
 * FillFinancialParams, which write PlanTrendValue on matching card parameters. Errors inside those
 * steps are logged, not rethrown. Alongside sit company-name normalization, a parallel
 * agreement-to-link match, and a checkpoint logger that times intervals with a caller-owned
 * Stopwatch.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using crs.Api;
using crs.DrillPlan;
using Crs.Db;
using LinqToDB;
using NLog;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.Util;
using ParameterOut = crs.Api.ParameterOut;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
		/// <summary>
		/// Collects contractors on wells visible to the identity and folds each one into its root
		/// company. Line ids are grouped under that root, and ids are returned as upper-case
		/// strings.
		/// </summary>
		public static ContractorInfo[] GetContractorInfos(this CrsContext ctx, IIdentity identity)
		{
			var companies  = CrsDataHelper.GetCompaniesFromCache(ctx);
			var companyMap = CrsDataHelper.CreateCompany2RootMap(companies);
			// Line names prefer the abbreviation and fall back to the full value; ToDictionary
			// throws if two lines share a dbid.
			var lineMap    = CrsDataHelper.GetCompanyLinesFromCache(ctx).ToDictionary(f => f.dbid, f => f.abbrValue ?? f.value);

			// The join, year filter and first Distinct run in the database; after ToList,
			// contractors absent from companyMap are dropped in memory.
			var query = DomainQueryHelper.GetTableVelnenixWell(ctx, identity)
				.Join(ctx.CRS_velnenix_well_contractor, sw => sw.uidVelnenixGtm, sc => sc.uidVelnenixGtm, (sw, sc) => new {sw, sc})
				.Where(io => io.sc.workTimeBegin.Value.Year >= 2013)
				.Select(i => new {i.sc.uidContractor, i.sc.uidContractorLine})
				.Distinct()
				.ToList()
				.Where(f => companyMap.ContainsKey(f.uidContractor))
				.Select(f =>
				{
					// Item1 is the root company id, so several subsidiaries collapse onto one key;
					// the following Distinct removes the duplicate root/line pairs this creates.
					var v = companyMap[f.uidContractor];
					return new {uidContractor = v.Item1, f.uidContractorLine};
				})
				.Distinct()
				.ToLookup(f => f.uidContractor, f => f.uidContractorLine);

			var ret = new List<ContractorInfo>();
			foreach (var contractorLines in query)
			{
				var v = companyMap[contractorLines.Key];
				var ci = new ContractorInfo
				{
					Id          = contractorLines.Key.ToString().ToUpperInvariant(),
					Name        = v.Item2
				};

				// A line id with no entry in lineMap is named "(не задано)" instead of being
				// dropped.
				ci.Lines = contractorLines.Distinct().Select(f => new ContractorInfo.LineInfo { Id = f.ToString().ToUpperInvariant(), Name = lineMap.CrsGetValueOrDefault(f, "(не задано)") }).ToArray();

				ret.Add(ci);
			}

			return ret.ToArray();
		}


		/// <summary>
		/// Расчет параметров плана по физическим показателям из БДА
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="identity"></param>
		/// <param name="card"></param>
		/// <param name="uidGtm"></param>
		public static void GetPhysPlanParameters(this CrsContext ctx,
			IIdentity identity,
			WellCardItem card,
			Guid uidGtm)
		{
			// These guards sit outside the try, so a null argument reaches the caller, while later
			// failures are only logged.
			if (ctx == null)
				throw new ArgumentNullException(nameof(ctx));
			if (card == null)
				throw new ArgumentNullException(nameof(card));

			try
			{
				// With no matching cached well the card is left unchanged and nothing is logged.
				if (IsVelnenixWellMissingFromCache(ctx, identity, uidGtm, out var velnenixWell))
					return;

				FillPhysicalParams(ctx, identity, card, uidGtm, velnenixWell);
			}
			catch (Exception err)
			{
				// Failures are swallowed after logging, so the card can be left partly filled.
				CrsHelper.WriteException(Log, err);
			}
		}


		/// <summary>
		/// Расчет параметров плана по финансовым показателям
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="identity"></param>
		/// <param name="card"></param>
		/// <param name="uidGtm"></param>
		public static void GetFinParameters(this CrsContext ctx,
			IIdentity identity,
			WellCardItem card,
			Guid uidGtm)
		{
			if (ctx == null)
				throw new ArgumentNullException(nameof(ctx));
			if (card == null)
				throw new ArgumentNullException(nameof(card));

			try
			{
				if (IsVelnenixWellMissingFromCache(ctx, identity, uidGtm, out var velnenixWell))
					return;

				FillFinancialParams(ctx, identity, card, uidGtm, velnenixWell);
			}
			catch (Exception err)
			{
				CrsHelper.WriteException(Log, err);
			}
		}


		/// <summary>
		/// Равенство названий подрядчиков с точностью до названия ОПФ. 
		/// Мы не сравнивает типы собственности, сравниваем сами наименования.
		/// </summary>
		/// <param name="s1"></param>
		/// <param name="s2"></param>
		/// <returns></returns>
		private static bool SameCompanyName(string s1, string s2)
		{
			// Two nulls compare as different names, not equal.
			if (s1 == null || s2 == null)
				return false;

			// При ручном вводе может содержать двойные пробелы, переносы строки и т.д.
			s1 = NormalizeCompanyName(s1);
			s2 = NormalizeCompanyName(s2);

			// Example: "ООО Ромашка" normalizes to "Ромашка", which matches "ромашка" because case
			// is ignored.
			return string.Equals(s1, s2, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Prefix removals must run before spaces are stripped, or patterns ending in a space could
		/// no longer match. "СФ ЗАО " and "ТФ ЗАО " precede "ЗАО ", or "СФ" would remain glued to
		/// the name. Replacements apply anywhere in the string, and null yields null. Example: "ЗАО
		/// \"Нефть-Сервис\"" loses its prefix, quotes and hyphen to become "НефтьСервис".
		/// </summary>
		public static string NormalizeCompanyName(string s1)
		{
			// При ручном вводе может содержать двойные пробелы, переносы строки и т.д.
			return s1?.Trim()
				.Replace("ООО ", string.Empty)
				.Replace("ОАО ", string.Empty)
				.Replace("СФ ЗАО ", string.Empty)
				.Replace("ТФ ЗАО ", string.Empty)
				.Replace("ЗАО ", string.Empty)
				.Replace("ПАО ", string.Empty)
				.Replace("Закрытое акционерное общество ", string.Empty)
				.Replace("компания  ", string.Empty)
				.Replace("Компания  ", string.Empty)
				.Replace("Общество с ограниченной отвественностью ", string.Empty)
				.Replace("ОГАУ ", string.Empty)
				.Replace("Открытое акционерное общество ", string.Empty)
				.Replace("'", string.Empty)
				.Replace("\"", string.Empty)
				.Replace("-", string.Empty)
				.Replace(" ", string.Empty)
				.Trim()
				.TrimStart('"', '\'')
				.TrimEnd('"', '\'')
				.Trim();
		}

		/// <summary>
		/// Расчет параметров плана по физическим показателям из БДА
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="identity"></param>
		/// <param name="card"></param>
		/// <param name="uidGtm"></param>
		/// <param name="velnenixWell"></param>
		private static void FillPhysicalParams(CrsContext ctx, IIdentity identity, WellCardItem card, Guid uidGtm, WellInfo velnenixWell)
		{
			// мы получим много планов, надо отобрать актуальный
			// какие показатели считаем (из подразделения): 
			// |- Длительность бурения
			// |- Длительность освоения
			// |- Проходка
			// \- Механическая скорость бурения 
			var planWell = GetPlanWellsFromActualWell(ctx, identity, velnenixWell.VelnenixDzoId, uidGtm, velnenixWell.DrillType)
				// - сортируем по дате - берем самый последний план из возможных
				.OrderByDescending(i => i.PlanYear)
				// - берем самый утвержденный план из возможных
				.ThenByDescending(i => i.PlanStatus)
				.FirstOrDefault();

			// Without a matching plan, no parameter is touched.
			if (planWell != null)
			{
				// Only drilling works feed duration and metrage; each duration is that work's
				// EndDate minus BeginDate.
				var durations = planWell.Works
					.Where(work => work.RefWorkId == RefWorkItems.Бурение)
					.Select(work => new {Duration = work.EndDate - work.BeginDate, Penetration = work.Metrage})
					.ToList();

				// Non-positive durations are left out of the day total, yet every drilling work's
				// metrage counts. Example: works of 2.5 and 1.5 days with 800 and 1200 m give 4
				// days and 2000 m.
				var drillingDurationValue = durations.Any() ? durations.Where(i => i.Duration > TimeSpan.Zero).Sum(i => i.Duration.TotalDays) : 0;
				var penetrationValue      = durations.Any() ? durations.Sum(i => i.Penetration ?? 0) : 0;

				foreach (var parameter in card.Parameters)
				{
					// Parameter names not listed here keep their existing value.
					switch (parameter.Parameter)
					{
						case "drillingDuration": // Длительность бурения СМР
							parameter.PlanTrendValue = drillingDurationValue;
							break;
						case "explorationDuration": // длительность освоения
							var explorationDurations = planWell.Works
								.Where(work => work.RefWorkId == RefWorkItems.Освоение)
								.Select(work => work.EndDate - work.BeginDate)
								.ToList();

							// With no exploration works the parameter keeps its prior value,
							// whereas drilling duration is set to 0 in that case.
							if (!explorationDurations.Any())
								continue;

							parameter.PlanTrendValue = explorationDurations.Where(i => i > TimeSpan.Zero).Sum(i => i.TotalDays);

							break;
						case "penetration":
							parameter.PlanTrendValue = penetrationValue;
							break;
						// The result is days per 1000 m: 4 days over 2000 m gives 4 / 2 = 2. Zero
						// penetration yields 0 rather than dividing by zero.
						case "rop":
							// Мгновенная механическая скорость и скорость проходки не одно и то же
							// Рейсовая скорость учитывает так же СПО ротором, когда идет бурение без СПО.
							// Фактически - это все время, затраченное на строительство интервала - начиная с ПГС.
							parameter.PlanTrendValue = penetrationValue > 0 ? drillingDurationValue / (penetrationValue / 1000) : 0;
							break;
					}
				}
			}
		}


		/// <summary>
		/// Расчет параметров плана по финансовым показателям из САП
		/// </summary>
		/// <param name="ctx"></param>
		/// <param name="identity"></param>
		/// <param name="card"></param>
		/// <param name="uidGtm"></param>
		/// <param name="velnenixWell"></param>
		private static void FillFinancialParams(CrsContext ctx, IIdentity identity, WellCardItem card, Guid uidGtm, WellInfo velnenixWell)
		{
			// A null id skips the lookup, and the card is left unchanged.
			var nzWellId = GetNzWellIdFromActualWell(ctx, identity, uidGtm, velnenixWell.DrillType);
			var nzWellItem = nzWellId == null
				? null
				: ctx.CRS_nar_zakaz_well.FirstOrDefault(i => (Guid?) i.dbid == nzWellId);

			if (nzWellItem != null)
			{
				foreach (var parameter in card.FinParameters)
				{
					// The four checks are independent; a parameter matching none leaves value null
					// and its PlanTrendValue untouched.
					double? value = null;

					if (string.Equals(parameter.Parameter, TblSapCalculationSet.СтроительствоСкважины.ToString(), StringComparison.InvariantCultureIgnoreCase))
						value = nzWellItem.sheetTotalCost;
					if (string.Equals(parameter.Parameter, TblSapCalculationSet.Вмр.ToString(), StringComparison.InvariantCultureIgnoreCase))
						value = nzWellItem.sheetVmrCost;
					if (string.Equals(parameter.Parameter, TblSapCalculationSet.Бурение.ToString(), StringComparison.InvariantCultureIgnoreCase))
						value = nzWellItem.sheetDrillingCost;
					// Example: a cost of 12 500 000 is stored as 12.5.
					if (string.Equals(parameter.Parameter, TblSapCalculationSet.Освоение.ToString(), StringComparison.InvariantCultureIgnoreCase))
						value = nzWellItem.sheetExplorationCost;

					// Всегда считаем в млн рублей.
					if (value.HasValue)
						parameter.PlanTrendValue = value.Value / 1000000;
				}
			}
		}



		private static bool IsVelnenixWellMissingFromCache(CrsContext ctx, IIdentity identity, Guid uidGtm, out WellInfo velnenixWell)
		{
			// The out value is assigned even when no well matches, so callers get null alongside
			// true.
			velnenixWell = CrsDataHelper
				.GetTblVelnenixWellFromCache(ctx, identity, true, true, true, null, null)
				.FirstOrDefault(f => f.VelnenixGtmId == uidGtm);
			return velnenixWell == null;
		}

		private static void SetLotusLinks(CardAgreementInfo[] cardAgreements)
		{
			// Pairs the normalized external id with its link, skipping items that have no external
			// id.
			var normalizedLotusAgreements = GetAgreementItems()
				.Where(t => t.externalID != null)
				.Select(t => (CrsIntegrationHelper.NormalizeContractId(t.externalID), t.link));
			// Sorting makes the pick deterministic: among several ids containing the agreement id,
			// the lowest in sort order wins.
			var normalizedLotusAgreementsArray =
				normalizedLotusAgreements.OrderBy(t => t.Item1).ToArray();

			// Each iteration writes only its own array element, so the parallel writes do not
			// overlap.
			Parallel.For(0, cardAgreements.Length, (i, state) =>
			{
				var agreement = cardAgreements[i];
				var normalizedId = CrsIntegrationHelper.NormalizeContractId(agreement.AgreementId);
				// Matching is by substring; when nothing matches, the default tuple makes the link
				// null.
				var lotusLink = normalizedLotusAgreementsArray
					.FirstOrDefault(f => f.Item1.Contains(normalizedId)).Item2;
				agreement.LotusLink = lotusLink;
			});
		}

		/// <summary>
		/// The method and line arguments are filled from the call site. Stopping the watch gives
		/// the time since the previous checkpoint. Restarting it after the log write means the
		/// write time is excluded, and a stopped watch passed in starts timing from here.
		/// </summary>
		private static void LogCheckPoint(Stopwatch sw, string message, string operationId = null, [System.Runtime.CompilerServices.CallerMemberName] string method = null, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
		{
			var sb = new StringBuilder();
			if (!string.IsNullOrWhiteSpace(operationId))
				sb.AppendLine($"Код действия: {operationId}");
			sb.AppendLine($"Метод: {method}; строка: {line}");
			if (sw?.IsRunning == true)
			{
				sw.Stop();
				sb.AppendLine($"С момента последнего поинта прошло {sw.ElapsedMilliseconds} мс.");
			}
			sb.AppendLine($"Сообщение: {message}");
			CrsHelper.WriteEntry(Log, sb.ToString());
			sw?.Restart();
		}

		private static AgreementItem[] ReadAgreementItems()
		{
			// The context exists only for this one read and is disposed as the method returns.
			using (var db = CrsDataHelper.CreateWellsiteContext())
				return ReadAgreementItems(db);
		}
	}
}
