/*
 * Runs the timer-driven import of the Sap staging tables and the follow-up updates, and marks
 * integration log entries that have stayed in progress too long as failed. CheckForNewDataFiles
 * and CheckInProgressIntegrations share TimerLocker, so only one of them works at a time; each
 * also skips a call that comes within two seconds of its previous call. CheckForNewDataFiles
 * processes contracts, then document contracts, then transactions through ProcessSapTable, passing
 * aggregation and post-processing delegates defined here. The follow-up updates run only when the
 * transaction step reports success.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using CodeJam;
using CodeJam.Collections;
using crs.Common;
using Crs.Db;
using Crs.Db.Enums;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SqlServer;
using LinqToDB.Reflection;
using NLog;

namespace crs.Helpers
{
	public static partial class CrsIntegrationHelper
	{
		public static void CheckForNewDataFiles(object state, bool isForcedRun)
		{
			// _lastCheckTime is reset even when the call is skipped, so calls that keep arriving
			// less than two seconds apart are all skipped.
			var diff = DateTime.Now - _lastCheckTime;
			_lastCheckTime = DateTime.Now;

			if(diff <= TimeSpan.FromSeconds(2))
				return;

			// Unlike CheckInProgressIntegrations, this gives up at once when the lock is held.
			// Both early returns come before the try block, so the finally block's Monitor.Exit
			// only runs after TryEnter has succeeded.
			if(!Monitor.TryEnter(TimerLocker))
				return;

			var currentIdentity = WindowsIdentity.GetCurrent();
			var integrationLogBuilder = new IntegrationLogBuilder(CeresModule.SapTransactionServiceAppId, "Веб-служба интеграции САПФИР");
			// On a forced run, whatever is already in the integration log builder is flushed
			// before the import starts.
			if(isForcedRun)
				CrsHelper.SafeExecute(() => CrsDataHelper.FlushIntegrationLog(integrationLogBuilder));

			try
			{
				CrsHelper.SafeExecute(() => ProcessSapTable<CRS_SapContract>(InitNewContract, InitEditContract, AggregateNetPricesAndQuantities, null));
				CrsHelper.SafeExecute(() => ProcessSapTable<CRS_doc_contract>(InitNewDocContract, InitEditDocContract, AggregateNetPricesAndQuantities, AssignDbIdAndCreateNewObjects));
				var statusTransactions = CrsHelper.SafeExecute(() => ProcessSapTable<CRS_SapTransaction>(InitNewTransaction, InitEditTransaction, AggregateAmmountsAndQuantities, null));

				using (var ctx = CrsDataHelper.CreateWellsiteContext())
				{
					int updatedRows = 0;

					// statusTransactions is the value SafeExecute returns for the transaction
					// step. The four updates share one context and add their affected-row counts
					// to updatedRows.
					if (statusTransactions)
					{
						CrsHelper.SafeExecute(() => TryUpdateEkuBrdSvcNames(ctx, currentIdentity, ref updatedRows));
						CrsHelper.SafeExecute(() => UpdateSapVendors(ctx, currentIdentity, ref updatedRows));
						CrsHelper.SafeExecute(() => UpdateCostCategories(ctx, currentIdentity, ref updatedRows));
						CrsHelper.SafeExecute(() => UpdateSpps(ctx, currentIdentity, ref updatedRows));

						_lastSetTableChangeTime = DateTime.Now;
						CrsDataHelper.LogEvent(currentIdentity, CeresModule.SvcId, CeresModule.SvcName, "[Интеграция] с SAP выполнена успешно.");
						integrationLogBuilder.Success(updatedRows);
					}

					DateTime? lastSetChangeTime = null;
					// The nullable cast makes Max return null on an empty table, and a lifted
					// comparison with null is false, so an empty table never triggers a
					// recalculation.
					var setChangeTimes = ctx.GetTable<TblSapCalculationSet>().Select(f => (DateTime?)f.timeEditing).ToArray();
					if (setChangeTimes.Any())
						lastSetChangeTime = setChangeTimes.Max();

					DateTime? lastSetItemsChangeTime = null;
					var setItemsChangeTimes = ctx.GetTable<TblSapCalculationSetItems>().Select(f => (DateTime?)f.timeEditing).ToArray();
					if (setItemsChangeTimes.Any())
						lastSetItemsChangeTime = setItemsChangeTimes.Max();

					if (lastSetChangeTime > _lastSetTableChangeTime || lastSetItemsChangeTime > _lastSetTableChangeTime)
					{
						int count = 0;

						CrsHelper.SafeExecute(() => UpdateCostCategories(ctx, currentIdentity, ref count));

						// When the transaction step succeeded, the recalculated rows are not added
						// to the total that Success reports.
						if(!statusTransactions)
							updatedRows += count;

						_lastSetTableChangeTime = DateTime.Now;
					}

					// Max over DateTime? gives null for an empty table, so null is never greater
					// than MinValue and MatchSapWells does not run.
					var lastSppChangeTime = ctx.CRS_sap_spp.Select(f => (DateTime?)f.timeEditing).ToArray().Max();

					if(lastSppChangeTime > (_lastSppTableChangeTime ?? DateTime.MinValue))
					{
						CrsHelper.SafeExecute(() => MatchSapWells(ctx, ref updatedRows));
						_lastSppTableChangeTime = DateTime.Now;
					}

					// Reports the final updatedRows total, which may differ from the count passed
					// to Success earlier in the run.
					integrationLogBuilder.Success(updatedRows);
				}
			}
			catch (Exception ex)
			{
				CrsDataHelper.LogEvent(currentIdentity, CeresModule.SvcId, CeresModule.SvcName, "[Интеграция] с SAP выполнена с ошибками.", ex.ToDiagnosticString());
				CrsHelper.WriteException(Log, ex, ex.ToDiagnosticString());
				// Reached only by exceptions that escape the SafeExecute wrappers, such as a
				// failure to create the context or to read the change times.
				integrationLogBuilder.Fail(CrsDataHelper.GetAllMessages());
			}
			finally
			{
				CrsHelper.SafeExecute(() => CrsDataHelper.FlushDbLog());

				// The integration log is written only when the run recorded a result, or when the
				// run was forced.
				if(integrationLogBuilder.IsFail || integrationLogBuilder.IsSuccess || isForcedRun)
					CrsHelper.SafeExecute(() => CrsDataHelper.FlushIntegrationLog(integrationLogBuilder));

				Monitor.Exit(TimerLocker);
			}
		}

		/// <summary>
		/// Passed as the fourth argument to ProcessSapTable for document contracts. It reuses the
		/// dbid of a stored row with the same lotusDocumentID, gives every contract still left with
		/// an empty Guid a new one, and bulk-inserts a matching CRS_doc_object for each such
		/// contract.
		/// </summary>
		private static void AssignDbIdAndCreateNewObjects(CRS_doc_contract[] contracts, CrsContext ctx)
		{
			var contractsWithLotusId = contracts.Where(x => !string.IsNullOrWhiteSpace(x.lotusDocumentID)).ToList();
			var lotusDocumentIds = contractsWithLotusId.Select(x => x.lotusDocumentID).ToList();
			var query = ctx.CRS_doc_contract.Where(x => lotusDocumentIds.Contains(x.lotusDocumentID));
			// DistinctBy keeps one row per lotusDocumentID, so ToDictionary does not throw when
			// the table holds duplicates.
			var document2DatabaseIdMap = query.Select(x => new {x.dbid, x.lotusDocumentID}).ToList().DistinctBy(x => x.lotusDocumentID).ToDictionary(x => x.lotusDocumentID, x => x.dbid);

			foreach (var contract in contractsWithLotusId)
			{
				if (document2DatabaseIdMap.ContainsKey(contract.lotusDocumentID))
					contract.dbid = document2DatabaseIdMap[contract.lotusDocumentID];
			}

			// A contract without a lotusDocumentID keeps any dbid it already has; only empty Guids
			// count as new.
			var newContracts = contracts.Where(x => x.dbid == Guid.Empty).ToList();
			newContracts.ForEach(x => x.dbid = Guid.NewGuid());

			var newDbObjects = newContracts.Select(x => new CRS_doc_object {dbid = x.dbid, name = x.externalID ?? "[Не указан]"}).ToArray();

			if (newDbObjects.Length > 0)
				ctx.CRS_doc_object.BulkCopy(new BulkCopyOptions(CheckConstraints: true), newDbObjects);
		}

		private static void CheckInProgressIntegrations(object state)
		{
			var currentIdentity = WindowsIdentity.GetCurrent();
			var nowDate = DateTime.Now;

			var diff = nowDate - _lastCheckInProgressTime;
			_lastCheckInProgressTime = DateTime.Now;

			if(diff <= TimeSpan.FromSeconds(2))
				return;

			// Blocks until TimerLocker is free instead of skipping, so this check waits for a
			// running import to finish.
			lock(TimerLocker)
			{
				try
				{
					using(var ctx = CrsDataHelper.CreateUdpsysContext())
					{
						ctx.BeginTransaction();
						// Entries still InProcess ten minutes or more after startDate are set to
						// Failed. The current time is converted to UTC before the subtraction, so
						// startDate is treated as UTC. The projection copies the other fields
						// unchanged.
						ctx.udp_IntegrationLog.Where(log => log.status == (int) IntegrationStatus.InProcess).Where(log => (nowDate.ToUniversalTime() - log.startDate).TotalMinutes >= 10).Update(log => new udp_IntegrationLog
						{
							id          = log.id,
							status      = (int) IntegrationStatus.Failed,
							startDate   = log.startDate,
							serviceName = log.serviceName,
							serviceId = log.serviceId,
							message     = "[Интеграция] с "+ log.serviceName + " выполнена с ошибками",
							logInfo     = "Время выполнения интеграции истекло"
						});
						ctx.CommitTransaction();
					}
				}
				catch(Exception ex)
				{
					CrsDataHelper.LogEvent(currentIdentity, CeresModule.SvcId, CeresModule.SvcName, "Проверка статусов интеграции произошла с ошибками.", ex.ToDiagnosticString());
					CrsHelper.WriteException(Log, ex, ex.ToDiagnosticString());
				}
				finally
				{
					CrsDataHelper.FlushDbLog();
				}
			}
		}

		/// <summary>
		/// Collapses rows sharing RequestId, WorkBreakdownStructure, DocumentNumber and
		/// PositionCode into one row. The row ranked first by GetMembersValuesLength is kept and
		/// given the group's summed Ammount and Quantity; for example, amounts 100 and 50 leave one
		/// row with 150. Every lookup group has at least one element, so indexing element zero is
		/// valid.
		/// </summary>
		private static CRS_SapTransaction[] AggregateAmmountsAndQuantities(CRS_SapTransaction[] items)
		{
			var ta = TypeAccessor.GetAccessor<CRS_SapTransaction>();
			var lst = new List<CRS_SapTransaction>();

			foreach(var group in items.ToLookup(f => new { f.RequestId, f.WorkBreakdownStructure, f.DocumentNumber, f.PositionCode }))
			{
				var duplicates = group.OrderByDescending(f => GetMembersValuesLength(ta, f)).AsArray();

				duplicates[0].Ammount  = duplicates.Sum(f => f.Ammount);
				duplicates[0].Quantity = duplicates.Sum(f => f.Quantity);

				lst.Add(duplicates[0]);
			}

			return lst.ToArray();
		}

		/// <summary>
		/// Same scheme as the transaction version, keyed on RequestId, PurchaseDocument and
		/// PurchaseDocumentItem, and summing NetPrice and Quantity.
		/// </summary>
		private static CRS_SapContract[] AggregateNetPricesAndQuantities(CRS_SapContract[] items)
		{
			var ta = TypeAccessor.GetAccessor<CRS_SapContract>();
			var lst = new List<CRS_SapContract>();

			foreach (var group in items.ToLookup(f => new { f.RequestId, f.PurchaseDocument, f.PurchaseDocumentItem }))
			{
				var duplicates = group.OrderByDescending(f => GetMembersValuesLength(ta, f)).AsArray();

				duplicates[0].NetPrice = duplicates.Sum(f => f.NetPrice);
				duplicates[0].Quantity = duplicates.Sum(f => f.Quantity);

				lst.Add(duplicates[0]);
			}

			return lst.ToArray();
		}

		/// <summary>
		/// Does no aggregation for document contracts. It fills a missing externalID with a
		/// placeholder in place and returns the same array.
		/// </summary>
		private static CRS_doc_contract[] AggregateNetPricesAndQuantities(CRS_doc_contract[] items)
		{
			items.ForEach(item => { item.externalID = item.externalID ?? "[Не указан]"; });

			return items;
		}

		private static void TryUpdateEkuBrdSvcNames(CrsContext ctx, WindowsIdentity currentIdentity, ref int updatedRows)
		{
			// проводкам без наименования услуги ЕКУБРД — последнее известное наименование услуги с тем же кодом
			var names = ctx.CRS_SapTransaction
				.Where(f => f.EkubrdService != null && f.EkubrdServiceName != null && f.EkubrdServiceName != "")
				.Select(f => new { f.EkubrdService, f.EkubrdServiceName, f.timeEditing })
				.ToArray()
				.GroupBy(f => f.EkubrdService)
				.Select(g => g.OrderByDescending(f => f.timeEditing).First());

			// All named rows are read into memory and grouped there. One UPDATE then runs per
			// distinct service code, and its affected-row count is added to updatedRows.
			foreach (var name in names)
			{
				updatedRows += ctx.CRS_SapTransaction
					.Where(f => f.EkubrdService == name.EkubrdService && (f.EkubrdServiceName == null || f.EkubrdServiceName == ""))
					.Set(f => f.EkubrdServiceName, name.EkubrdServiceName)
					.Update();
			}
		}

		/// <summary>
		/// Removes transaction duplicates first, then contract duplicates.
		/// </summary>
		public static void DeleteSapDuplicates()
		{
			TryRemoveTransactionDuplicates();
			TryRemoveContractDuplicates();
		}

		/// <summary>
		/// Standalone entry point: it runs the cost-category update in its own context with a null
		/// identity and discards the row count.
		/// </summary>
		public static void UpdateCostCategories()
		{
			using(var ctx = CrsDataHelper.CreateWellsiteContext())
			{
				int updatedRows = 0;
				UpdateCostCategories(ctx, null, ref updatedRows);
			}
		}
	}
}
