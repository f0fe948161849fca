/*
 * Builds SAP cost rows for well reports. InitIvSapAmmountBySets fills in names for each incoming
 * row from cached reference tables and from per-row database lookups of vendor history, which come
 * from the two SapVendorHistory helpers. GetWellBenchQuery takes SAP amount rows for chosen wells
 * and collapses them into bench items with one summed amount per distinct descriptive key.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Crs.Db;
using crs.Api;
using LinqToDB;

#endregion

// ReSharper disable IdentifierTypo
// ReSharper disable CheckNamespace

namespace crs.Helpers
{
	public static partial class CrsDataHelper
	{
		/// <summary>
		/// Fills the given rows in place and returns them as an array in input order. Each row
		/// costs two database queries for the contractor, on top of the cached dictionaries built
		/// first.
		/// </summary>
		internal static IvSapAmmountBySet[] InitIvSapAmmountBySets(CrsContext ctx, IIdentity identity, IvSapAmmountBySet[] sapItems)
		{
			var sapVendors = CrsGetTableFromCache<CRS_SapVendor>(ctx, f => f)
				.ToDictionary(f => f.code, f => new {f.VendorName, f.uidVelnenixCompany});
			var sppMap = CrsGetTableFromCache<CRS_sap_spp>(ctx, f => f)
				.ToDictionary(f => f.uidSpp, f => new
				{
					UidSpp = f.uidSpp,
					Dn7Type = f.dn7Type,
					Dn7SubType = f.dn7SubType,
					uidVelnenixLocality = f.uidVelnenixLocality,
					f.sapWellType
				});
			var sapSets = CrsGetTableFromCache<Guid, TblSapCalculationSet>(ctx, f => f.dbid);
			var companyMap = CreateCompany2RootMap(GetCompaniesFromCache(ctx));

			// ToDictionary throws if two cached wells share a VelnenixGtmId.
			var velnenixWells = GetTblVelnenixWellFromCache(ctx, identity).ToDictionary(f => f.VelnenixGtmId);

			// Holds the SPP record of the row just handled, so a run of rows with the same
			// PrevSapSPP can reuse it. It starts as whatever record is keyed by the empty string.
			// The lambda updates this captured variable, so rows must be handled one by one in
			// order.
			var prevSpp = sppMap.CrsGetValueOrDefault("");

			return sapItems
				.Select(f =>
				{
					if (velnenixWells.ContainsKey(f.VelnenixGtmId))
					{
						f.SpgVelnenixIdentity = velnenixWells[f.VelnenixGtmId].SpgVelnenixIdentity;
						f.SpgRank = velnenixWells[f.VelnenixGtmId].SpgRank;
						f.InvestProgName = velnenixWells[f.VelnenixGtmId].InvestProgName;
						f.AreaName = velnenixWells[f.VelnenixGtmId].InvestProgArea;
						f.VelnenixWellName = velnenixWells[f.VelnenixGtmId].WellName;
					}

					var setNames = sapSets.GetCostCategoryName(f.UidSet, f.UidSubSet);
					f.SetName = setNames.Item1;
					f.SubSetName = setNames.Item2;
					var sapVendor = sapVendors.CrsGetValueOrDefault(f.SapContractorId ?? "");
					f.SapContractorName = sapVendor?.VendorName;
					f.VelnenixContractorId = sapVendor?.uidVelnenixCompany;

					// Null only when the vendor code has no name and the contract has no vendors.
					// In that case the name from the newest SAP transaction is used.
					var prevSapVendor = ctx.GetPrevSapVendorOrVendor(f.SapContractorId, f.ContractId);

					if (prevSapVendor == null)
					{
						f.ContractorAcc = ctx.GetPrevFillContractor(f.SapContractorId)?.NAME24;
					}
					else
					{
						var crsSapVendors = prevSapVendor.crsSapVendors;
						// Takes the contract vendor entry with the latest start date. Entries
						// without a date are ignored.
						var crsSapVendor = crsSapVendors.Where(g => g.dt != null).OrderByDescending(g => g.dt).FirstOrDefault();

						if (crsSapVendor != null)
						{
							// Plain vendor name only if the row's company code maps in companyMap
							// and some entry with that same latest date has the mapped company
							// (Item1). Otherwise the name gets a marker saying the record is not
							// current, with the latest date as dd.MM.yyyy.
							f.ContractorAcc = f.CoCodeId != null &&
							                 companyMap.ContainsKey((Guid)f.CoCodeId) &&
							                 crsSapVendors.Any(c => c.uidVelnenixCompany != null && c.uidVelnenixCompany == companyMap[(Guid)f.CoCodeId].Item1 && c.dt == crsSapVendor.dt)
								? sapVendors.CrsGetValueOrDefault(crsSapVendor.code)?.VendorName
								: sapVendors.CrsGetValueOrDefault(crsSapVendor.code)?.VendorName + " [!!! ЗАПИСЬ НЕ АКТУАЛИЗИРОВАНА !!! дата актуальной записи: " + $"{crsSapVendor.dt:dd.MM.yyyy}!!!]";
						}
						else
						{
							// No dated entries exist, so the name found by vendor code is used.
							f.ContractorAcc = prevSapVendor.NAME24;
						}
					}

					var isPrevSpp = prevSpp != null && prevSpp.UidSpp == f.PrevSapSPP;

					// Both branches give the same record: prevSpp also came from sppMap. The
					// cached one only saves a lookup.
					f.SppName = (isPrevSpp ? prevSpp.UidSpp : sppMap.CrsGetValueOrDefault(f.PrevSapSPP ?? "")?.UidSpp);
					f.Dn7Type = (isPrevSpp ? prevSpp.Dn7Type : sppMap.CrsGetValueOrDefault(f.PrevSapSPP ?? "")?.Dn7Type);
					f.Dn7SubType = (isPrevSpp ? prevSpp.Dn7SubType : sppMap.CrsGetValueOrDefault(f.PrevSapSPP ?? "")?.Dn7SubType);

					prevSpp = sppMap.CrsGetValueOrDefault(f.PrevSapSPP ?? "");

					// The type name is looked up by (type, subtype), and the subtype name by
					// (type, 0). Null type or subtype is looked up as 0, then cleared below. For
					// example, Dn7Type null gives a lookup under 0, then null.
					f.Dn7TypeName = Dn7Mappings.CrsDn7TypeMap.CrsGetValueOrDefault(f.Dn7Type ?? 0)?.CrsGetValueOrDefault(f.Dn7SubType ?? 0);

					f.Dn7SubTypeName = Dn7Mappings.CrsDn7TypeMap.CrsGetValueOrDefault(f.Dn7Type ?? 0)?.CrsGetValueOrDefault(0);

					if (f.Dn7Type == null)
						f.Dn7TypeName = null;

					if (f.Dn7SubType == null)
						f.Dn7SubTypeName = null;

					return f;
				})
				.ToArray();
		}

		/// <summary>
		/// Поставщики SAP по позициям договора (дата начала, код, компания СМБ) и наименование поставщика;
		/// null, если ни поставщик, ни его договор неизвестны
		/// </summary>
		internal static SapVendorHistory GetPrevSapVendorOrVendor(this CrsContext ctx, string vendorCode, string contractId)
		{
			// Name is null if the code is unknown. Distinct removes duplicate (date, code,
			// company) entries that come from repeated contract lines.
			var vendorName = ctx.GetTable<CRS_SapVendor>().Where(f => f.code == vendorCode).Select(f => f.VendorName).FirstOrDefault();
			var vendors = (
					from c in ctx.CRS_SapContract
					where c.PurchaseDocument == contractId
					join v in ctx.GetTable<CRS_SapVendor>() on c.Vendor equals v.code
					select new SapVendorHistory.Vendor { dt = c.StartDate, code = v.code, uidVelnenixCompany = v.uidVelnenixCompany })
				.Distinct()
				.ToList();

			if (vendorName == null && vendors.Count == 0)
				return null;

			return new SapVendorHistory { crsSapVendors = vendors, NAME24 = vendorName };
		}

		/// <summary>
		/// Наименование поставщика, последним указанное в проводках SAP
		/// </summary>
		internal static SapVendorHistory GetPrevFillContractor(this CrsContext ctx, string vendorCode)
		{
			// Returns null when no transaction for this code has a contractor name.
			return ctx.GetTable<CRS_SapTransaction>()
				.Where(f => f.Contractor == vendorCode && f.ContractorName != null)
				.OrderByDescending(f => f.TransactionDate)
				.Select(f => new SapVendorHistory { NAME24 = f.ContractorName })
				.FirstOrDefault();
		}

		internal sealed class SapVendorHistory
		{
			/// <summary>
			/// Defaults to an empty array, so readers can enumerate it without a null check.
			/// </summary>
			public ICollection<Vendor> crsSapVendors { get; set; } = new Vendor[0];
			public string NAME24 { get; set; }

			internal sealed class Vendor
			{
				public DateTime? dt { get; set; }
				public string code { get; set; }
				public Guid? uidVelnenixCompany { get; set; }
			}
		}

		public static BenchItem[] GetWellBenchQuery(
			this CrsContext ctx, 
			IIdentity identity, 
			params Guid[] wellIds)
		{
			// Rows are grouped on every selected field except Ammount, and the amounts are summed.
			// For example, two rows with equal keys and amounts 100 and 50 give one item of 150.
			// Currency pairs are always empty here.
			return ctx
				.GetIvSapAmmountBySet(identity, wellIds.CrsToHashSet())
				.Select(f => new
				{
					f.VelnenixGtmId,
					f.SetName,
					f.SubSetName,
					f.ContractId,
					f.SapContractorId,
					f.SapContractorName,
					f.Ammount,
					f.CostCategoryName,
					f.CostItemName,
					f.WorkBreakdownStructureName
				})
				.GroupBy(f => new
				{
					f.VelnenixGtmId,
					f.SetName,
					f.SubSetName,
					f.ContractId,
					f.SapContractorId,
					f.SapContractorName,
					f.CostCategoryName,
					f.CostItemName,
					f.WorkBreakdownStructureName
				})
				.Select(g => new BenchItem
					{
						VelnenixWellId = g.Key.VelnenixGtmId,
						SetName = g.Key.SetName,
						SubSetName = g.Key.SubSetName,
						ContractId = g.Key.ContractId,
						ContractorId = g.Key.SapContractorId,
						ContractorName = g.Key.SapContractorName,
						CostCategoryName = g.Key.CostCategoryName,
						CostItemName = g.Key.CostItemName,
						WorkBreakdownStructureName = g.Key.WorkBreakdownStructureName,
						Ammount = g.Sum(a => a.Ammount),
						ContractPriceCurrencyPairsVAT = new PriceCurrencyPair[0],
					})
				.ToArray();
		}
	}
}
