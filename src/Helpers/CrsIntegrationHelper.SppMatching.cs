/*
 * Links Velnenix wells to SAP SPP rows and builds the SAP cost summary used for calculation sets.
 * MatchSapWells walks the wells in a fixed order and, for each, hands the SAP rows of the same oil
 * field to GetMatchedSpps. GetMatchedSpps claims rows by writing the well's uidVelnenixGtm into
 * them, so a row claimed by one well is skipped for later wells. Drill-type conflicts are written
 * as tab-separated lines into a caller-supplied StringBuilder. GetSapCalculationSetInfo groups
 * transaction statistics by cost key and flags groups that have no saved set item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using CodeJam;
using CodeJam.Collections;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;

using static crs.Helpers.CrsDataHelper;

namespace crs.Helpers
{
	public static partial class CrsIntegrationHelper
	{
		#region Private methods
		/// <summary>
		/// Mutates its inputs: matched SPP rows get uidVelnenixGtm and each well gets uidSAP.
		/// Returns every matched row, including rows added through the "F" pattern expansion.
		/// </summary>
		private static CRS_sap_spp[] MatchSapWells(
			IEnumerable<CRS_velnenix_well> velnenixWells,
			ILookup<string, CRS_sap_spp> sapWellsLookup,
			CRS_sap_spp[] sppItems,
			Func<CRS_sap_spp, string> wellNameSelector,
			StringBuilder mismatchDrilltype)
		{
			var matchedWells = new List<CRS_sap_spp>();

			// The order decides which well claims a contested SAP row first, because a claimed row
			// is no longer matched.
			foreach (var velnenixWell in velnenixWells.OrderBy(f => f.dzoShortName).ThenBy(f => f.localityName).ThenBy(f => f.clusterName).ThenBy(f => f.wellName))
			{
				var wellOilField = GetNormalName(velnenixWell.localityName, v_company_structure.OilField);

				// ILookup returns an empty sequence for an unknown oil field, so such wells simply
				// get no match.
				var sapWellsGroup = sapWellsLookup[wellOilField].OrderByDescending(f => SppHelper.КодИнвестПроекта(f)).ToArray();

				foreach (var sapWell in sapWellsGroup.Where(f => !f.manualVelnenixWell))
				{
					var matchedSpps = GetMatchedSpps(velnenixWell, sapWell, sppItems, wellNameSelector, mismatchDrilltype);

					if (matchedSpps == null || !matchedSpps.Any())
					{
						continue;
					}

					foreach (var matchedSpp in matchedSpps)
					{
						matchedSpp.uidVelnenixGtm = velnenixWell.uidVelnenixGtm;
					}

					// Assigned once per matching SAP row, so a later match in the same group
					// replaces the earlier value rather than adding to it.
					velnenixWell.uidSAP = string.Join(";", matchedSpps.Select(f => f.uidSpp).Distinct());

					matchedWells.AddRange(matchedSpps);
				}
			}

			return matchedWells.ToArray();
		}

		/// <summary>
		/// Returns an empty array when the row is already claimed or the names differ. It also
		/// returns an empty array on a drill-type conflict, and then the row stays unclaimed.
		/// </summary>
		private static CRS_sap_spp[] GetMatchedSpps(
			CRS_velnenix_well velnenixWell,
			CRS_sap_spp sppRow,
			ICollection<CRS_sap_spp> allSpps,
			Func<CRS_sap_spp, string> wellNameSelector,
			StringBuilder mismatchDrilltype)
		{
			var matchedSpps = new Collection<CRS_sap_spp>();

			var sapWellName = wellNameSelector.Invoke(sppRow);

			if (sppRow.uidVelnenixGtm == null && MatchWithVelnenixWellName(velnenixWell.wellName, sapWellName))
			{
				if (velnenixWell.drillType != (int)SppHelper.DrillType(sppRow))
				{
					// The title and column header are written only once, when the first conflict
					// is logged.
					if (mismatchDrilltype.Length == 0)
					{
						mismatchDrilltype.AppendLine("Несовпадение цели бурения");
						mismatchDrilltype.AppendLine(
							"well.dbid	ДО	Месторождение	Куст	Скважина	Начало бурения	Окончание бурения	СМБ	SAP");
					}

					mismatchDrilltype.Append(
							string.Join("\t", velnenixWell.uidVelnenixGtm, velnenixWell.dzoShortName, velnenixWell.localityName, velnenixWell.isInCluster ? velnenixWell.clusterName : "", velnenixWell.wellName, velnenixWell.drillBeginActual, velnenixWell.drillEndActual,
								CrsHelper.GetEnumDisplayName((DrillTypeEnum) velnenixWell.drillType),
								CrsHelper.GetEnumDisplayName(SppHelper.DrillType(sppRow))))
						.AppendLine();

					// The row is left unclaimed, so a later well with a matching name and drill
					// type can still take it.
					return Array<CRS_sap_spp>.Empty;
				}

				// Claiming the row here is what makes MatchSapWells skip it for the remaining
				// wells.
				sppRow.uidVelnenixGtm = velnenixWell.uidVelnenixGtm;
				matchedSpps.Add(sppRow);

				//Для ДО1030 предусматриваем, что бывают СПП, начинающиеся на '9', которые нужно сохранить
				//при этом они связаны с версией СПП, начинающейся на '1', для которой выполнено сопоставление
				//по этой причине не требуется исключать такие СПП, связанные с СПП-1, при выполнении замены знаков
				//в блоке кода далее
				if (sppRow.DzoCode == "1030" && matchedSpps.Count > 1 && sppRow.uidSpp[0] == '9')
				{
					var wo9 = sppRow.uidSpp.Substring(1);
					if (matchedSpps.Any(f => f.uidSpp.EndsWith(wo9)))
					{
						sppRow.uidVelnenixGtm = null;
						matchedSpps.Remove(sppRow);
					}
				}
				
				foreach (var matchedSpp in matchedSpps.ToList())
				{
					// Each hyphen becomes '?' in the pattern handed to CrsHelper.CrsVbLike, so
					// "A-1" gives "A?1".
					var uidSppLike = matchedSpp.uidSpp.Replace('-', '?');

					foreach (var spp in allSpps) {
						// Only related rows whose uidSpp contains an "F", in any case, are
						// attached.
						if (CrsHelper.CrsVbLike(spp.uidSpp, uidSppLike) && spp.uidSpp.IndexOf("F", 0, StringComparison.InvariantCultureIgnoreCase) >= 0)
						{
							// Stops a row that is already in the result from being added a second
							// time.
							if (!matchedSpps.Any(f => f.uidSpp == spp.uidSpp))
							{
								spp.uidVelnenixGtm = velnenixWell.uidVelnenixGtm;
								matchedSpps.Add(spp);
							}
						}
					}
				}
			}

			return matchedSpps.ToArray();
		}
		#endregion

		#region API functions
		public static SapCalculationSetInfo GetSapCalculationSetInfo(CrsContext ctx, IIdentity identity)
		{
			var velnenixCompanyMap = ctx.REF_company.ToDictionary(f => f.dbid);
			
			// Keys are compared case-insensitively. Each SAP code must carry a single full name,
			// because ToDictionary throws on a duplicate key.
			var uomMap = (from f in ctx.CRS_nsi_UnitsOfMeasurement_item where f.SAPERP60 != null && f.SAPERP60 != "" select new { f.SAPERP60, f.FullName }).Distinct().ToDictionary(f => f.SAPERP60, f => f.FullName, StringComparer.InvariantCultureIgnoreCase);
			
			// The query is materialized first, then grouped in memory by category, cost item and
			// service.
			var transactions = CreateTransactionsStatQuery(ctx, identity)
				.ToList()
				.ToLookup(f => new { f.CostCategory, f.CostItem, f.EkubrdService })
				.Select(g =>
				{
					var values = g.ToArray();
					var contractorsNames = values.Select(f => f.ContractorName).Where(f => f != null).Distinct().OrderBy(f => f).ToArray();
					var dzoNames = values.Select(f => f.DzoCode)
						.Where(f => f != null)
						.Select(f => TryGetVelnenixCompanyFromSapBe(f))
						.Where(f => f != null && velnenixCompanyMap.ContainsKey(f.Value))
						.Select(f => velnenixCompanyMap[f.Value])
						.Select(f => f.abbrName ?? f.name ?? f.fullName)
						.Where(f => f != null)
						.Distinct()
						.OrderBy(f => f)
						.ToArray();
					// A unit code with no entry in the map is shown as the raw code.
					var uomNames = values.Select(f => f.UnitOfMeasure).Where(f => f != null).Distinct().Select(f => uomMap.CrsGetValueOrDefault(f, f)).ToArray();
					var setItem = new TblSapCalculationSetItems()
					{
						CostItem = g.Key.CostItem,
						EkubrdService = g.Key.EkubrdService,
						CostCategoryItem = g.Key.CostCategory,
						ContractorName = string.Join(", ", contractorsNames),
						DzoName = string.Join(", ", dzoNames),
						TransactionDate = values.Min(f => f.MinDate) ?? CrsMinDateTime,
						Ammount = values.Sum(f => f.Ammount),
						TransactionCount = values.Sum(f => f.TransactionCount),
						Uoms = string.Join(", ", uomNames),
						VelnenixDzos = values.Select(f => TryGetVelnenixCompanyFromSapBe(f.DzoCode))
							.Where(f => f != null && velnenixCompanyMap.ContainsKey(f.Value))
							.Select(f => velnenixCompanyMap[f.Value].dbid)
							.ToArray()
					};

					// The display names come from the row with the latest MaxDate.
					var first = values.OrderByDescending(f => f.MaxDate).FirstOrDefault();

					if (first != null)
					{
						setItem.CategoryItemName = first.CostCategoryName;
						setItem.CostItemName = first.CostItemName;
						setItem.EcuBrdServiceName = first.EkubrdServiceName;
					}

					if (string.IsNullOrWhiteSpace(setItem.CategoryItemName))
					{
						setItem.CategoryItemName =
							GetCategoryItemName(setItem.CostCategoryItem);
					}

					// A near-zero amount is stored as an exact decimal zero.
					if (FloatHelper.IsZero(setItem.Ammount))
					{
						setItem.Ammount = decimal.Zero;
					}

					return setItem;
				}).ToArray();

			var result = new SapCalculationSetInfo()
			{
				Sets = ctx.GetTable<TblSapCalculationSet>().ToArray(),
				SetItems = ctx.GetTable<TblSapCalculationSetItems>().ToArray(),
				Transactions = transactions
			};

			var setItemHashSet = result.SetItems
				.Select(f => Tuple.Create(f.CostCategoryItem, f.CostItem, f.EkubrdService))
				.CrsToHashSet();

			foreach (var item in result.Transactions)
			{
				var tuple = Tuple.Create(item.CostCategoryItem, item.CostItem, item.EkubrdService);

				// A transaction group is uncategorized when no saved set item has the same
				// category, cost item and service.
				item.Uncategorized = !setItemHashSet.Contains(tuple);
			}

			return result;
		}


		#endregion

	}
}
