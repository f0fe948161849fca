/*
 * Writes monthly rating values per company, parameter and year into CRS_summary_data and returns
 * how many rows changed. Merge fills in units from a fixed map, flattens items into one row per
 * month, counts rows to be inserted or changed, runs a MERGE, then deletes separately. The nested
 * classes carry the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Crs.Db;
using LinqToDB;

namespace crs.Helpers {
    public static class CrsDzoRatingHelper {

        /// <summary>
        /// Merge reads only the unit id from each pair.
        /// </summary>
        private static readonly IDictionary<Guid, Tuple<Guid, string>> Param2Uom = new Dictionary<Guid, Tuple<Guid, string>> {
            { CRS_summary_param.ПОТЕРЯННОЕ_ВРЕМЯ, Tuple.Create(REF_unit.ЧАС, "час.") },
            { CRS_summary_param.СУММАРНОЕ_ОТРАБОТАННОЕ_ВРЕМЯ, Tuple.Create(REF_unit.ЧАС, "час.") },
            { CRS_summary_param.ПРИРОСТ_ДОБЫЧИ_ОТ_ВВОДА_НОВЫХ_СКВАЖИН, Tuple.Create(REF_unit.ТЫСЯЧ_ТОНН, "т. тонн") },
            { CRS_summary_param.ЭФФЕКТИВНОСТЬ_ИНВЕСТИЦИЙ, Tuple.Create(REF_unit.РУБЛЕЙ_НА_ТОННУ, "руб/тонну") },
            { CRS_summary_param.ЭФФЕКТИВНОЕ_БУРЕНИЕ, Tuple.Create(REF_unit.СУТКИ_НА_КИЛОМЕТР, "сут/1000м") },
            { CRS_summary_param.РЕАЛИЗОВАНО_ИДЕЙ, Tuple.Create(REF_unit.ШТУКА, "шт.") },
            { CRS_summary_param.СМЕРТЕЛЬНЫХ_СЛУЧАЕВ, Tuple.Create(REF_unit.ШТУКА, "шт.") },
        };

        /// <summary>
        /// Overwrites each mapped item's UomId, then builds one row per month value with a new id,
        /// the current local time and the identity name; year and month are cast to short and byte,
        /// so they must fit those ranges. The count is taken before the MERGE: source rows with no
        /// stored row of equal key and value, i.e. inserts plus value changes.
        /// </summary>
        public static int Merge(this CrsContext ctx, IIdentity identity, DzoRatingDataItem[] data) {
            foreach (var p in data) {
                Tuple<Guid, string> item;
                // Parameters not in the map keep the caller's UomId.
                if (Param2Uom.TryGetValue(p.ParamId, out item)) {
                    p.UomId = item.Item1;
                }
            }

            // conversion to server types.
            var source = data
                .SelectMany(p => p.MonthValues.Select(f => new CRS_summary_data {
                    dbid = Guid.NewGuid(),
                    uidCompany = p.DzoId,
                    year = (short)p.Year,
                    timeEditing = DateTime.Now,
                    userEditor = identity.Name,
                    uidParam = p.ParamId,
                    uidUnit = p.UomId,
                    month = (byte)f.Month,
                    value = f.Value
                }))
                .ToArray();

            // merge
            // Npgsql 4 не возвращает число строк MERGE: считаем заранее строки пакета, которые будут вставлены или изменены
            var count = source.AsQueryable(ctx).Count(s => !ctx.CRS_summary_data.Any(t => t.uidCompany == s.uidCompany && t.uidParam == s.uidParam && t.year == s.year && t.month == s.month && t.value == s.value));
            // Rows match on company, parameter, year and month and are updated only when the value
            // differs. Then every stored row whose key is absent from this batch is deleted,
            // whatever its company or year. Example: stored months 1=5, 2=7; batch 1=5, 3=9: count
            // 1, month 3 inserted, month 2 deleted, returns 2.
            ctx.CRS_summary_data.Merge()
                .Using(source)
                .On((t, s) => t.uidCompany == s.uidCompany && t.uidParam == s.uidParam && t.year == s.year && t.month == s.month)
                .InsertWhenNotMatched()
                .UpdateWhenMatchedAnd((t, s) => t.value != s.value)
                .Merge();
            // PostgreSQL 15: в MERGE нет WHEN NOT MATCHED BY SOURCE - удаляем отдельно
            return count + ctx.CRS_summary_data.Where(t => !source.AsQueryable(ctx).Any(s => t.uidCompany == s.uidCompany && t.uidParam == s.uidParam && t.year == s.year && t.month == s.month)).Delete();
        }

        public class DzoRatingParam
        {
            public Guid ParamId { get; set; }
            public string ParamName { get; set; }
            public string UomName { get; set; }
            public Guid? UomId { get; set; }
            public string GroupName { get; set; }
            public int? Num { get; set; }
            public int? GroupNum { get; set; }
        }

        public class DzoRatingData
        {
            public DzoRatingParam[] AllowedParams { get; set; }
            public DzoRatingDataItem[] Data { get; set; }
        }

        /// <summary>
        /// One company's values for one parameter and year; each MonthValue becomes one stored row.
        /// </summary>
        public class DzoRatingDataItem
        {
            public Guid DzoId { get; set; }
            public Guid ParamId { get; set; }
            public int Year { get; set; }
            public MonthValue[] MonthValues { get; set; }
            public Guid UomId { get; set; }
        }

        public class MonthValue
        {
            public int Month { get; set; }
            /// <summary>
            /// A null is copied unchanged into the stored value.
            /// </summary>
            public double? Value { get; set; }
        }
    }
}
