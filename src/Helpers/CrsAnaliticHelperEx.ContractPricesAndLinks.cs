/*
 * Looks up contract payment currencies and per-currency VAT price totals from the wellsite
 * database, and enriches bench items with an agreement link and a SAP vendor flag. The two
 * bench-item methods are lazy iterators, so each item is changed only when it is enumerated. The
 * context in AssignSapVelnenixRelation stays open until that enumeration finishes or is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crs.Db;
using crs.Api;
using CodeJam.Collections;
using LinqToDB;

namespace crs.Helpers
{
	public static partial class CrsAnaliticHelperEx
	{
		public static Dictionary<string, string> GetContractCurrencies(List<string> contractIds)
		{
			using (var ctx = CrsDataHelper.CreateWellsiteContext())
			{
				// Contracts without a PaymentCurrency are filtered out, so their ids are missing
				// from the result. A duplicate externalID among the rows makes ToDictionary throw.
				return ctx.GetTable<CRS_doc_contract>()
							.Where(contract => contractIds.Contains(contract.externalID) && contract.PaymentCurrency != null)
							.Select(contract => new { contract.PaymentCurrency, contract.externalID })
							.ToDictionary(x => x.externalID, x => x.PaymentCurrency);
			}
		}

		public static Dictionary<string, List<PriceCurrencyPair>> GetContractPricesVAT(List<string> externalIds)
		{
			using (var ctx = CrsDataHelper.CreateWellsiteContext())
			{
				// Deleted contracts are excluded. A missing ContractCurrency is counted as "RUB".
				var mainContracts = ctx.GetTable<CRS_doc_contract>()
							.Where(contract => externalIds.Contains(contract.externalID) && contract.IsDeleted == false)
							.Select(contract => new { Currency = contract.ContractCurrency ?? "RUB", ExternalId = contract.externalID, DbId = contract.dbid, Price = contract.lotusPriceVAT }).ToList();
				var mainContractDbIds = mainContracts.Select(x => x.DbId).ToList();

				// Child contracts are matched by uidParent equal to a main contract's dbid.
				// Children without a VAT price are skipped.
				var subContracts =
					ctx.GetTable<CRS_doc_contract>()
					.Where(contract => contract.uidParent != null && contract.lotusPriceVAT != null && mainContractDbIds.Contains(contract.uidParent.Value))
					.Select(contract => new { Currency = contract.ContractCurrency ?? "RUB", Price = contract.lotusPriceVAT.Value, Parent = contract.uidParent })
					.ToList();
				// Each requested id is seeded with an empty map, so an id with no matching
				// contract returns an empty list.
				var priceByCurrency = externalIds.ToDictionary(x => x, x => new Dictionary<string, double>());

				foreach (var contract in mainContracts)
				{
					Dictionary<string, double> dictL;
					if (!priceByCurrency.TryGetValue(contract.ExternalId, out dictL))
					{
						dictL = new Dictionary<string, double>();
						priceByCurrency.Add(contract.ExternalId, dictL);
					}
					if (contract.Price != null)
					{
						if (!dictL.ContainsKey(contract.Currency)) dictL[contract.Currency] = 0;
						dictL[contract.Currency] += contract.Price.Value;
					}


					// Children are summed even when the main price is null. Example: main 100 RUB
					// with children 50 RUB and 20 USD gives RUB 150 and USD 20.
					foreach (var sub in subContracts.Where(x => x.Parent == contract.DbId).ToList())
					{
						if (!dictL.ContainsKey(sub.Currency)) dictL[sub.Currency] = 0;
						dictL[sub.Currency] += sub.Price;
					}

				}
				return priceByCurrency.ToDictionary(x => x.Key, x => x.Value.Select(kvp => new PriceCurrencyPair(kvp.Value, kvp.Key)).ToList());
			}
		}

		public static IEnumerable<TBenchItem> AssignLotusLink<TBenchItem>(this IEnumerable<TBenchItem> allBenchItems)
			where TBenchItem : BenchItemBase
		{
			var agreements = GetAgreementItems();
			var ext2Agreement =
				agreements.Select(f => new { externalID = CrsIntegrationHelper.NormalizeContractId(f.externalID), f.link }).ToList();
			// Linked documents map to their parent agreement's link. DistinctBy keeps the first
			// entry, so an agreement's own id wins over a linked document with the same normalized
			// id.
			ext2Agreement.AddRange(agreements.Where(f => f.LinkedDocs != null).SelectMany(f => f.LinkedDocs.Select(d => new { externalID = CrsIntegrationHelper.NormalizeContractId(d.externalID), f.link })));
			var ext2link = ext2Agreement.DistinctBy(f => f.externalID).ToDictionary(f => f.externalID, f => f.link);
			foreach (var benchItem in allBenchItems)
			{
				// A null ContractId is normalized as an empty string. No match yields a null link.
				benchItem.LotusLink = ext2link.CrsGetValueOrDefault(CrsIntegrationHelper.NormalizeContractId(benchItem.ContractId ?? ""), null);
				yield return benchItem;
			}
		}

		public static IEnumerable<TBenchItem> AssignSapVelnenixRelation<TBenchItem>(this IEnumerable<TBenchItem> allBenchItems)
			where TBenchItem : BenchItemBase
		{
			using (var ctx = CrsDataHelper.CreateWellsiteContext())
			{
				// Vendor codes are loaded once, before any item is enumerated.
				var sapVendors =
					ctx.GetTable<CRS_SapVendor>()
						.Join(ctx.GetTable<REF_company>(), sv => sv.uidVelnenixCompany, c => c.dbid, (sv, c) => sv.code)
						.Distinct()
						.ToArray();

				foreach (var benchItem in allBenchItems)
				{
					// A null or empty ContractorId always gives false.
					benchItem.HasSapVelnenixRelation = !string.IsNullOrEmpty(benchItem.ContractorId) && sapVendors.Contains(benchItem.ContractorId);
					yield return benchItem;
				}
			}
		}
	}
}
