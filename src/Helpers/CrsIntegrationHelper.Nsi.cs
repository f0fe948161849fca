/*
 * Loads the NSI company structure (oil fields, fields, well clusters and wells), either from SOAP
 * page by page or from database tables, reads other structures from Excel sheets and from the
 * Velnenix company-structure items, and matches entries across these sources by name.
 * GetNormalName reduces names to a comparable form. FindLocality, SameWellOrClusterName and
 * MatchWithVelnenixWellName then compare those forms ignoring case, falling back to looser prefix,
 * suffix or cut-at-separator rules. Matches are saved by an insert-or-update into CRS_nsi_well,
 * and generic DataConnection extensions delete or merge whole tables. RunCheckNewDataTimer starts
 * two polling timers and can be called only once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading;
using crs.Api;
using crs.Common;
using crs.model.Integration;
using crs.model.Integration.Nsi;
using CodeJam.Collections;
using Crs.Db;
using Crs.Db.Integration.Velnenix;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.SqlQuery;
using NLog;
using NPOI.SS.UserModel;

namespace crs.Helpers {
	public static partial class CrsIntegrationHelper {

		/// <summary>
		/// Returns 0 without touching the table when the mapped entity has any primary-key column;
		/// otherwise it deletes every row of T and returns the count the provider reports.
		/// </summary>
		public static int DeleteIfNoPrimaryKey<T>(this DataConnection dataConnection) where T : class {
			if (dataConnection.MappingSchema.GetEntityDescriptor(typeof(T)).Columns.Any(f => f.IsPrimaryKey))
				return 0;
			return dataConnection.GetTable<T>().Delete();
		}

		/// <summary>
		/// MERGE по первичному ключу: совпавшие строки обновляются, новые вставляются
		/// </summary>
		public static int Merge<T>(this DataConnection dataConnection, IEnumerable<T> source) where T : class {
			// OnTargetKey matches on T's mapped key. A source row whose key exists updates that
			// row, any other source row is inserted, and target rows absent from source are left
			// untouched.
			return dataConnection.GetTable<T>().Merge().Using(source).OnTargetKey().UpdateWhenMatched().InsertWhenNotMatched().Merge();
		}

		/// <summary>
		/// Page 1 is requested first, to learn the page count. Pages 2 through pageCount are then
		/// requested with the same proxy and appended in order. Example: a count of 3 gives calls
		/// with PageNumber "1", "2" and "3"; a count of 0 or 1 gives only the first call.
		/// </summary>
		public static TResult[] LoadFromNsi<TService, TGroup, TResult>(
			Func<TService, DirectoryRequest, TGroup> action, 
			Func<TGroup, TResult[]> resultSelector, 
			Func<TGroup, int> pageCountSelector,
			string hostName = null) 
			where TService : BasicAuthSoapHttpClientProtocol, new()
		{
			var proxy = CreateSoapClient<TService>(KsuUserName, KsuPassword, hostName);
            CrsHelper.WriteEntry(Log, proxy.Url);
		    var request = new DirectoryRequest {PageNumber = "1"};
			var result = new List<TResult>();
			var group = action(proxy, request);
			result.AddRange(resultSelector(group));
			var pageCount = pageCountSelector(group);
			for (var i = 2; i <= pageCount; i++) {
				// A new request per page; the loop starts at 2 because page 1 was already loaded
				// above.
				request = new DirectoryRequest { PageNumber = i.ToString() };
				group = action(proxy, request);
				result.AddRange(resultSelector(group));
			}
		    CrsHelper.WriteEntry(Log, "Loaded: " + result.Count);
			return result.ToArray();
		}

		/// <summary>
		/// Клиент SOAP-службы с базовой аутентификацией; hostName (host или host:port) заменяет хост в адресе службы
		/// </summary>
		static TService CreateSoapClient<TService>(string userName, string password, string hostName = null)
			where TService : BasicAuthSoapHttpClientProtocol, new() {
			var service = new TService {
				UserName = userName,
				Password = password,
				PreAuthenticate = true,
			};
			if (!string.IsNullOrWhiteSpace(hostName) && !string.IsNullOrWhiteSpace(service.Url)) {
				// Only the host and, if given, the port are replaced; scheme and path of the
				// generated service address stay. Example: "srv:8080" sets host srv and port 8080,
				// while "srv" keeps the old port. Text after a second colon is ignored, and a
				// non-numeric port makes int.Parse throw.
				var builder = new UriBuilder(service.Url);
				var parts = hostName.Trim().Split(':');
				builder.Host = parts[0];
				if (parts.Length > 1)
					builder.Port = int.Parse(parts[1]);
				service.Url = builder.Uri.ToString();
			}
			return service;
		}

		/// <summary>
		/// Each name is mapped through the ini section and normalized as an oil field. If that form
		/// is not in velnenixLocs, the original name is written to the section with an empty value,
		/// which TryMap2VelnenixLocalityName ignores, so it stays unmapped until filled in. The
		/// file is saved once, after the loop.
		/// </summary>
		static void AddUnnamedLocalities(string[] otherLocs, IniFile iniFile, string sectionName, ICollection<string> velnenixLocs) {
			foreach (var oLoc in otherLocs) {
				var mappedName = TryMap2VelnenixLocalityName(iniFile, oLoc, sectionName);
				var normalName = GetNormalName(mappedName, v_company_structure.OilField);
				if (velnenixLocs.Contains(normalName))
					continue;
				iniFile.WriteValue(sectionName, oLoc, "");
			}
			iniFile.UpdateFile();
		}

		/// <summary>
		/// The Velnenix name is tried both raw and normalized as a well, while the other names are
		/// only normalized and blank ones are dropped.
		/// </summary>
		static bool MatchWithVelnenixWellName(string velnenixWellName, params string[] otherWellNames) {
			var velnenixNames = new[] {
				velnenixWellName,
				GetNormalName(velnenixWellName, v_company_structure.well)
			};
			var otherNames = otherWellNames
				.Where(f => !string.IsNullOrWhiteSpace(f))
				.Select(f => GetNormalName(f, v_company_structure.well))
				.ToArray();
			return SameWellOrClusterName(velnenixNames, otherNames);
		}

		/// <summary>
		/// True when any non-blank name in one array equals one in the other, ignoring case.
		/// Failing that, every name is cut at its first '.' or '-' and compared again. Example:
		/// "123-1" and "123.2" differ whole, but both cut to "123" and match. An empty array on
		/// either side gives false.
		/// </summary>
		static bool SameWellOrClusterName(string[] name1, string[] name2) {
			var cutSymbols = new[] {
				'.', '-'
			};
			name1 = name1.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
			name2 = name2.Where(f => !string.IsNullOrWhiteSpace(f)).ToArray();
			var match = name1.Intersect(name2, StringComparer.InvariantCultureIgnoreCase).Any();
			if (!match) {
				name1 = name1
					.Select(f => new string(f.TakeWhile(a => !cutSymbols.Contains(a)).ToArray()))
					.ToArray();
				name2 = name2
					.Select(f => new string(f.TakeWhile(a => !cutSymbols.Contains(a)).ToArray()))
					.ToArray();
				match = name1.Intersect(name2, StringComparer.InvariantCultureIgnoreCase).Any();
			}
			return match;
		}

		/// <summary>
		/// Returns the trimmed value stored under sapName in the section, or sapName itself when
		/// that value is null or blank.
		/// </summary>
		static string TryMap2VelnenixLocalityName(IniFile ini, string sapName, string sectionName) {
			var tmp = ini.ReadString(sectionName, sapName);
			tmp = tmp?.Trim();
			if (!string.IsNullOrWhiteSpace(tmp))
				sapName = tmp;
			return sapName;
		}

		/// <summary>
		/// Walks the first sheet from row 1 to LastRowNum, skipping row 0. Cells 1 to 3 hold code,
		/// name and level, and only level-3 rows become OilField entries. A level that is not an
		/// integer makes int.Parse throw.
		/// </summary>
		public static CompanyStructure[] GetUsoiCompanyStructure(string fileName) {
			var workbook = WorkbookFactory.Create(fileName);
			var activeSheet = workbook.GetSheetAt(0);
			return EnumerableHelper.Generate(1, f => f <= activeSheet.LastRowNum, f => f + 1,
					f => {
						var row = activeSheet.GetRow(f);
						return new {
							CODE = row.GetStringCellValue(1), //code
							AB_NAME = row.GetStringCellValue(2), //name
							LVL = int.Parse(row.GetStringCellValue(3)) //level
						};
					})
				.Where(f => f.LVL == 3)
				.Select(f => new CompanyStructure {
					Dbid = f.CODE,
					Name = f.AB_NAME,
					UidType = v_company_structure.OilField
				})
				.ToArray();
		}

		/// <summary>
		/// On insert, creator and editor are both set to the identity. On update, only name,
		/// geological number, links and editor fields change, so creator and creation time are
		/// kept. Name also fills ShaftGeologicalNumber, velnenixWell.Dbid must parse as a Guid, and
		/// a null sapWell stores a null uidSAP.
		/// </summary>
		static void WriteMatchInDb(CrsContext ctx, IIdentity identity, CompanyStructure velnenixWell, CompanyStructure nsiWell, CompanyStructure sapWell = null) {
			ctx.CRS_nsi_well.InsertOrUpdate(() => new CRS_nsi_well {
				Code = nsiWell.Dbid,
				Name = nsiWell.Name,
				ShaftGeologicalNumber = nsiWell.Name,
				creatorName = identity.Name,
				editorName = identity.Name,
				timeCreation = DateTime.Now,
				timeEditing = DateTime.Now,
				uidVelnenixObject = Guid.Parse(velnenixWell.Dbid),
				uidSAP = sapWell != null ? sapWell.Dbid : null
			}, f => new CRS_nsi_well {
				editorName = identity.Name,
				timeEditing = DateTime.Now,
				Name = nsiWell.Name,
				ShaftGeologicalNumber = nsiWell.Name,
				uidVelnenixObject = Guid.Parse(velnenixWell.Dbid),
				uidSAP = sapWell != null ? sapWell.Dbid : null
			});
		}

		/// <summary>
		/// Opens its own context and disposes it after the overload has materialized all arrays.
		/// </summary>
		static CompanyStructure[] GetNsiCompanyStructureFromDb() {
			using (var ctx = CrsDataHelper.CreateWellsiteContext()) {
				return GetNsiCompanyStructureFromDb(ctx);
			}
		}

		/// <summary>
		/// Rows whose name is like the technical-record marker are filtered out in the query. Null
		/// is passed for the oil-field table, so only Field entries head the result.
		/// </summary>
		static CompanyStructure[] GetNsiCompanyStructureFromDb(CrsContext cn) {
			var nsi_OilFields = cn.CRS_nsi_field
				.Where(f => !Sql.Like(f.Name, "#Техническая запись"))
				.ToArray();
			var nsi_Pads = cn.CRS_nsi_well_cluster
				.Where(f => !Sql.Like(f.Name, "#Техническая запись"))
				.ToArray();
			var nsi_Wells = cn.CRS_nsi_well
				.Where(f => !Sql.Like(f.Name, "#Техническая запись"))
				.ToArray();
			return GetNsiCompanyStructure(null, nsi_OilFields, nsi_Pads, nsi_Wells);
		}

		/// <summary>
		/// Returns a flat list keyed by Code. Fields come first, then for each field: its clusters,
		/// wells in those clusters, wells whose Deposit is the field but that sit in none of its
		/// clusters, and wells whose LicenseArea is the field and are not yet present. Add throws
		/// on a duplicate code among fields and clusters.
		/// </summary>
		static CompanyStructure[] GetNsiCompanyStructure(
			CRS_nsi_oil_field[] nsiTblOilFields,
			CRS_nsi_field[] nsiTblFields,
			CRS_nsi_well_cluster[] nsiTblClusters,
			CRS_nsi_well[] nsiTblWells) {
			var result = new Dictionary<string, CompanyStructure>();
			// CrsEmptyIfNull allows the null oil-field array passed by
			// GetNsiCompanyStructureFromDb; the other arrays are used directly and must not be
			// null.
			foreach (var f in nsiTblOilFields.CrsEmptyIfNull().Select(f => new CompanyStructure {
				Dbid = f.Code,
				Name = f.Name,
				UidType = v_company_structure.OilField
			}))
				result.Add(f.Dbid, f);

			foreach (var f in nsiTblFields.Select(f => new CompanyStructure {
				Dbid = f.Code,
				Name = f.Name,
				UidType = v_company_structure.Field
			}))
				result.Add(f.Dbid, f);

			// A lookup returns an empty sequence for a missing key, so a field without clusters or
			// wells adds nothing.
			var nsiPadsByOilField = nsiTblClusters.OrderBy(f => f.Name).ToLookup(f => f.Owner);
			var nsiWellByPad = nsiTblWells.OrderBy(f => f.Name).ToLookup(f => f.Group);
			var nsiWellByOilField = nsiTblWells.OrderBy(f => f.Name).ToLookup(f => f.Deposit);
			var nsiWellByLicense = nsiTblWells.OrderBy(f => f.Name).ToLookup(f => f.LicenseArea);
			foreach (var nsiOilField in nsiTblFields) {
				// Codes of wells already placed under this field's clusters, so the Deposit pass
				// does not reparent them to the field.
				var res = new HashSet<string>();
				// The lookup is already sorted by name and OrderBy is stable, so clusters with
				// equal numbers keep name order. Example: "10", "2", "2а" yield 2, 2а, 10.
				foreach (var pad in nsiPadsByOilField[nsiOilField.Code].OrderBy(f => ExtractNumber(f.Name))) {
					result.Add(pad.Code, new CompanyStructure {
						Dbid = pad.Code,
						UidParent = pad.Owner,
						Name = pad.Name,
						UidType = v_company_structure.well_cluster
					});
					foreach (var well in nsiWellByPad[pad.Code]) {
						// The indexer is used, so a well seen before is replaced rather than
						// throwing, with the cluster as its parent.
						result[well.Code] = new CompanyStructure {
							Dbid = well.Code,
							UidParent = pad.Code,
							Name = well.ShaftGeologicalNumber,
							UidType = v_company_structure.well
						};
						res.Add(well.Code);
					}
				}
				// Here UidParent equals the current field's code, since the lookup key is Deposit.
				foreach (var well in nsiWellByOilField[nsiOilField.Code].OrderBy(f => ExtractNumber(f.Name))) {
					if (!res.Contains(well.Code)) {
						result[well.Code] = new CompanyStructure {
							Dbid = well.Code,
							UidParent = well.Deposit,
							Name = well.ShaftGeologicalNumber,
							UidType = v_company_structure.well
						};
					}
				}
				// Wells reached only through LicenseArea are added only when no earlier pass or
				// field has placed them.
				foreach (var well in nsiWellByLicense[nsiOilField.Code].OrderBy(f => ExtractNumber(f.Name))) {
					if (!result.ContainsKey(well.Code)) {
						result.Add(well.Code, new CompanyStructure {
							Dbid = well.Code,
							UidParent = well.LicenseArea,
							Name = well.ShaftGeologicalNumber,
							UidType = v_company_structure.well
						});
					}
				}
			}
			return result.Values.ToArray();
		}

		/// <summary>
		/// Converts Velnenix items to the NSI shape, with ids and parents as strings and trimmed
		/// names, so both lists compare directly.
		/// </summary>
		static CompanyStructure[] GetVelnenixCompanyStructure(CrsContext ctx) {
			return CrsDataHelper.GetCompanyStructureItems(ctx)
				.Select(cs => new CompanyStructure {
					Dbid = cs.dbid.ToString(),
					Name = cs.name.Trim(),
					UidParent = cs.uidParent.ToString(),
					UidType = cs.uidType,
					TimeCreation = cs.timeCreation
				})
				.ToArray();
		}

		/// <summary>
		/// A whole-string comparison ignoring case; a name with extra text or surrounding spaces
		/// does not count.
		/// </summary>
		static bool IsTechnicalRecordName(string name) {
			return name
				.Equals("#Техническая запись", StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Joins every digit in the string, so "12-3" gives 123 and "5а" gives 5. No digits gives
		/// 0, and a digit run beyond int range makes int.Parse throw.
		/// </summary>
		static int ExtractNumber(string strValue) {
			var value = new String(strValue.Where(Char.IsDigit).ToArray());
			if (string.IsNullOrWhiteSpace(value))
				return 0;
			return int.Parse(value);
		}

		/// <summary>
		/// Matches an entry by trimmed name ignoring case, or else by both names normalized with
		/// their own UidType.
		/// </summary>
		static Func<CompanyStructure, bool> SameWellOrClusterName(CompanyStructure wellOrCluster) {
			return f =>
				f.Name.Trim().Equals(wellOrCluster.Name.Trim(), StringComparison.InvariantCultureIgnoreCase) ||
				GetNormalName(wellOrCluster).Equals(GetNormalName(f), StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Only Field and OilField entries are candidates. A single exact normalized match is
		/// returned at once. Zero or several exact matches fall through to the looser rules: an
		/// entry's name starts or ends with a variant, or a variant starts or ends with it. Results
		/// are merged without duplicate Dbid, so an empty array means nothing matched.
		/// </summary>
		static CompanyStructure[] FindLocality(CompanyStructure what, CompanyStructure[] @where) {
			var whatNormalName = new List<string>();
			whatNormalName.Add(GetNormalName(what));

			// Known normalized names get alternate forms that are tried as well.
			switch (whatNormalName[0]) {
				case "ЮжноПриобское":
					whatNormalName.Add("Приобское");
					break;
				case "Паляновское":
					whatNormalName.Add("Паляновское(Красноленинское)");
					break;
				case "Кувайское":
					whatNormalName.Add("КувайскийЛУ");
					break;
				case "ВУОНГКМ":
					whatNormalName.Add("Оренбургское");
					break;
				case "ЮжноУрманское":
					whatNormalName.Add("Урманское");
					break;
				case "СевероПямалиахское":
					whatNormalName.Add("СевероПямалияхское");
					whatNormalName.Add("СевероПамалияхское");
					break;
			}

			var allowedTypes = @where.Where(f => f.UidType == v_company_structure.Field ||
												 f.UidType == v_company_structure.OilField);

			var equals = allowedTypes
				.Where(f => whatNormalName.Any(w => w.Equals(GetNormalName(f), StringComparison.InvariantCultureIgnoreCase)))
				.ToList();
			if (equals.Count == 1)
				return equals.ToArray();

			var isStart = allowedTypes
				.Where(f => whatNormalName.Any(w => GetNormalName(f).StartsWith(w, StringComparison.InvariantCultureIgnoreCase)));
			var isEnd = allowedTypes
				.Where(f => whatNormalName.Any(w => GetNormalName(f).EndsWith(w, StringComparison.InvariantCultureIgnoreCase)));
			var isStarts = allowedTypes
				.Where(f => whatNormalName.Any(w => w.StartsWith(GetNormalName(f), StringComparison.InvariantCultureIgnoreCase)));
			var isEnds = allowedTypes
				.Where(f => whatNormalName.Any(w => w.EndsWith(GetNormalName(f), StringComparison.InvariantCultureIgnoreCase)));
			equals = isStart.Concat(isEnd).Concat(isStarts).Concat(isEnds).DistinctBy(f => f.Dbid).ToList();
			return equals.ToArray();
		}

		static string GetNormalName(CompanyStructure nsi) {
			return GetNormalName(nsi.Name, nsi.UidType);
		}

		/// <summary>
		/// Spaces, hyphens, "ь", "№" and the word for well are removed, then leading zeros. Example
		/// field: "Южно-Приобское м/р" becomes "ЮжноПриобское". Because hyphens are already gone,
		/// only digits and dots survive for wells, so "Скважина № 0012-1" becomes "121".
		/// </summary>
		static string GetNormalName(string name, Guid uidType) {
			var result = name
				.Replace(" ", "")
				.Replace("-", "")
				.Replace("ь", "")
				.Replace("№", "")
				.Replace("Скважина", "")
				.Replace("скважина", "")
				.Trim()
				.TrimStart('0');

			if (uidType == v_company_structure.OilField ||
				uidType == v_company_structure.Field) {
				var stops = new[] {
					"мре",
					"м/р",
					"м\\р",
					"месторождение",
					"месторождение, ЯНАО",
					"участок",
					"лиценз",
					"лиценз.участок"
				};
				// Only the first stop phrase found in list order applies, and the name is cut at
				// its position.
				for (var i = 0; i < stops.Length; i++) {
					var stopIndex = result.IndexOf(stops[i], StringComparison.InvariantCultureIgnoreCase);
					if (stopIndex >= 0) {
						result = result.Substring(0, stopIndex).Trim();
						break;
					}
				}
			}

			if (uidType == v_company_structure.well) {
				result = new String(result.Where(f => char.IsDigit(f) || f == '.' || f == '-').ToArray());
			}
			if (uidType == v_company_structure.well_cluster) {
				result = new String(result.Where(f => char.IsDigit(f) || f == '.').ToArray());
			}
			return result.Trim();
		}

		static string GetDataFolder() {
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
		}

		/// <summary>
		/// Reads every .xlsx in the Test\Data folder under the base directory. From row 1 of each
		/// first sheet, cell 0 gives the id, cell 1 the name and cell 2 a date. Rows with a blank
		/// id are skipped.
		/// </summary>
		static CompanyStructure[] GetSapSppWells() {
			var list = new List<CompanyStructure>();
			var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Test", "Data"), "*.xlsx");
			foreach (var file in files) {
				var workbook = WorkbookFactory.Create(file);
				var activeSheet = workbook.GetSheetAt(0);
				for (int i = 1; i <= activeSheet.LastRowNum; i++) {
					var row = activeSheet.GetRow(i);
					var well = new CompanyStructure {
						Dbid = row.GetCell(0).StringCellValue,
						Name = row.GetCell(1).StringCellValue,
						TimeCreation = row.GetCell(2).DateCellValue,
						UidType = v_company_structure.well
					};
					if (!string.IsNullOrWhiteSpace(well.Dbid))
						list.Add(well);
				}
			}
			return list.ToArray();
		}

		#region Test receive

		static string FilesRoot {
			get {
				// Uses the Integration_Tmp setting or a built-in default. If that folder does not
				// exist, a second fixed folder is returned without checking that it exists.
				var rootFolder = ConfigurationManager.AppSettings["Integration_Tmp"] ?? @"E:\DATA\CERES\INTEGRATION\TMP";
				if (!Directory.Exists(rootFolder))
					rootFolder = @"c:\temp\ceres\INTEGRATION\TMP\";
				return rootFolder;
			}
		}

		/// <summary>
		/// Both timers fire immediately: new data files are checked every 60 seconds, in-progress
		/// integrations every 10 minutes. System.Threading.Timer callbacks run on pool threads and
		/// can overlap if a run outlasts its period. A second call throws, because the first field
		/// is already set.
		/// </summary>
		public static void RunCheckNewDataTimer() {
			if (_checkNewDataTimer != null)
				throw new InvalidOperationException(nameof(_checkNewDataTimer));

			_checkNewDataTimer = new Timer(state => {
				CheckForNewDataFiles(state, false);
			}, null, TimeSpan.Zero, TimeSpan.FromSeconds(60));

			if (_checkInProgressIntegrationsTimer != null)
				throw new InvalidOperationException(nameof(_checkInProgressIntegrationsTimer));

			_checkInProgressIntegrationsTimer = new Timer(CheckInProgressIntegrations,
				null, TimeSpan.Zero, TimeSpan.FromMinutes(10));
		}
		#endregion
	}
}
