using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using crs.Api;
using static crs.Api.ChartInfo;
using Crs.Db;
using LinqToDB;
using LinqToDB.Data;
using NLog;

namespace crs.Helpers
{
    /// <summary>
    /// Класс, содержащий вспомогательные методы для аналитического модуля
    /// </summary>
    public static partial class CrsAnaliticHelperEx
    {
        private const string НераспределенныеЗатраты = "По несопост. SPP";
        private const string НераспределенныеСкважины = "Несопоставлено SPP";
        private const string ВсегоОсвоено = "Всего освоено";
        private static readonly List<ChartParameterInfo> CostParameters = new List<ChartParameterInfo>();
        /// <summary>
        /// All enum values are read once at type initialization.
        /// </summary>
        private static readonly DrillTypeEnum[] AllDrillTypes = Enum.GetValues(typeof(DrillTypeEnum)).Cast<DrillTypeEnum>().ToArray();
        private static readonly WellStateEnum[] AllStates = Enum.GetValues(typeof(WellStateEnum)).Cast<WellStateEnum>().ToArray();

        /// <summary>
        /// Physical (non-cost) charts. This one pairs the well list with build time in days.
        /// </summary>
        internal static readonly ChartInfo[] PhysChartInfos = {
            new ChartInfo
            {
                Id = Parameter.CodeName2BuildingTimeFact,
                Name = "Время строительства",
                Parameters = new []
                {
                    new ChartParameterInfo {Id = Parameter.CodeScrm, Name = "ПВ"},
                    new ChartParameterInfo {Id = Parameter.CodeNameBuildingTimeFact, Uom = "дней"},
                },
                UnitsOfMeasurement = new[] { "Время строительства","Скважина" }
            }
        };

        /// <summary>
        /// The dictionary is built from CostParameters once, on the first read of Value, and is
        /// never rebuilt. If it is read before GetCostParameters has filled the list, it stays
        /// empty. ToDictionary throws ArgumentException if two parameters share an Id, so Ids must
        /// stay unique across all charts.
        /// </summary>
        private static readonly Lazy<Dictionary<string, ChartParameterInfo>> LazyChartParamMap = new Lazy<Dictionary<string, ChartParameterInfo>>(() => CostParameters.ToDictionary(v => v.Id, v => v));
        private static readonly string[] Parameters;
        private static readonly string[] AgreementApplications;
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly string SolroniaНефтьString;
        private const string MidanoName = "ПАО Solronia-Нефть";

        /// <summary>
        /// Отдельный список учета времени в бурении
        /// </summary>
        internal static readonly HashSet<string> DrillingTimeParams = new HashSet<string>
        {
            "2020_06",  // По плану. Продолжительность строительства (факт), cут
            "2020_05",  // По плану. Продолжительность строительства (план), cут
        };

        /// <summary>
        /// The color applied when a parameter reaches its maximum. Keys here mirror
        /// ParMin2ColorMap. ColorNone marks parameters with no highlight at either end.
        /// </summary>
        public static readonly IDictionary<string, string> ParMax2ColorMap = new Dictionary<string, string>
        {
            {"2020_24", ColorRed},//Отклонение продолжительности строительства скважины от КП
            {"2020_46", ColorRed},//Коэффициент приведения метража к III категории в работах по строительству и капитальному ремонту скважин
            {"2020_40", ColorRed},//Отклонение продолжительности строительства ( с выполнением работ "под ключ") скважины от КП, %
            {"2020_10", ColorRed},//Непроизводственное время длительного характера
            {"2020_09", ColorRed},//Непроизводственное время мгновенного характера

            {"2020_02", ColorRed},//Отклонение продолжительности строительства скважины от ПЗ
            {"2020_03", ColorRed},//Интенсивность строительства скважины – километры в месяц - план
            {"2020_13", ColorRed},//По проекту. Бурение
            {"2020_14", ColorRed},//По проекту. ЗКЦМТ
            {"2020_16", ColorRed},//По проекту. Испытание колонны
            {"2020_15", ColorRed},//По проекту. Освоение
            {"2020_17", ColorRed},//По проекту. ГРП (перфорация)
            {"2020_19", ColorRed},//По проекту. Строительство скважин (в собственных работах)
            {"2020_35", ColorRed},//По проекту. Строительство ( с выполнением работ "под ключ") Плановая продолжительность, cут
            {"2020_36", ColorRed},//По проекту. Строительство ( с выполнением работ "под ключ") Фактическая продолжительность, cут
            {"2020_05", ColorRed},//По плану. Продолжительность строительства (план), cут
            {"2020_06", ColorRed},//По плану. Продолжительность строительства (факт), cут
            {"2020_34", ColorRed},//Продолжительность строительства (ПЗ), cут

            {"2045_08", ColorRed},//Интенсивность строительства скважин - метры в сутки"},
            {"2045_31", ColorRed},//Продолжительность воздействия «под опоры»
            {"2045_13", ColorNone},//№ Протокола испытаний по договору
            {"2045_34", ColorNone},//Номер ГО в ПД
            {"2045_29", ColorNone},//Способ строительства
            {"2045_14", ColorNone},//Категория скважин
            {"2045_40", ColorRed},////Коэффициент приведения  метража к III категории в работах по строительству и капитальному ремонту скважин 
            {"2045_41", ColorNone},//Коэффициент приведения метража к VI категории в работах по строительству и капитальному ремонту скважин

            {"2047_02", ColorRed},//Рентабельность скважины (отдача)
            {"2082_01", ColorNone},//Исполнитель работ подразделений
            {"2047_08", ColorRed},//Чистый приведенный доход дисконтированный (NPV) - руб.
            {"2047_09", ColorRed},//"Дисконтированный срок окупаемости (РВР), мес.")},
            {"2047_14", ColorRed},//Точка безубыточности, м.
            {"2047_15", ColorRed},//Точка безубыточности, месяц
            {"2047_16", ColorRed},//Точка безубыточности, в ходе месяца выхода на точку безубыточности, дней",
            {"2047_17", ColorRed},//"Внутренняя норма рентабельности (IRR) за период расчета"
        };

        /// <summary>
        /// The color applied at the minimum. It has the same keys as ParMax2ColorMap, with green in
        /// place of red and the same ColorNone entries.
        /// </summary>
        public static readonly IDictionary<string, string> ParMin2ColorMap = new Dictionary<string, string>
        {

            {"2020_24", ColorGreen},//Отклонение продолжительности строительства скважины от КП
            {"2020_46", ColorGreen},//Коэффициент приведения метража к III категории в работах по строительству и капитальному ремонту скважин
            {"2020_40", ColorGreen},//Отклонение продолжительности строительства ( с выполнением работ "под ключ") скважины от КП, %
            {"2020_10", ColorGreen},//Непроизводственное время длительного характера
            {"2020_09", ColorGreen},//Непроизводственное время мгновенного характера

            {"2020_02", ColorGreen},//Отклонение продолжительности строительства скважины от ПЗ
            {"2020_03", ColorGreen},//Интенсивность строительства скважины – километры в месяц - план
            {"2020_13", ColorGreen},//По проекту. Бурение
            {"2020_14", ColorGreen},//По проекту. ЗКЦМТ
            {"2020_16", ColorGreen},//По проекту. Испытание колонны
            {"2020_15", ColorGreen},//По проекту. Освоение
            {"2020_17", ColorGreen},//По проекту. ГРП (перфорация)
            {"2020_19", ColorGreen},//По проекту. Строительство скважин (в собственных работах)
            {"2020_35", ColorGreen},//По проекту. Строительство ( с выполнением работ "под ключ") Плановая продолжительность, cут
            {"2020_36", ColorGreen},//По проекту. Строительство ( с выполнением работ "под ключ") Фактическая продолжительность, cут
            {"2020_05", ColorGreen},//По плану. Продолжительность строительства (план), cут
            {"2020_06", ColorGreen},//По плану. Продолжительность строительства (факт), cут
            {"2020_34", ColorGreen},//Продолжительность строительства (ПЗ), cут

            {"2045_08", ColorGreen},//Интенсивность строительства скважин - метры в сутки"},
            {"2045_31", ColorGreen},//Продолжительность воздействия «под опоры»
            {"2045_13", ColorNone},//№ Протокола испытаний по договору
            {"2045_34", ColorNone},//Номер ГО в ПД
            {"2045_29", ColorNone},//Способ строительства
            {"2045_14", ColorNone},//Категория скважин
            {"2045_40", ColorGreen},////Коэффициент приведения  метража к III категории в работах по строительству и капитальному ремонту скважин 
            {"2045_41", ColorNone},//Коэффициент приведения метража к VI категории в работах по строительству и капитальному ремонту скважин

            {"2047_02", ColorGreen},//Рентабельность скважины (отдача)
            {"2082_01", ColorNone},//Исполнитель работ подразделений
            {"2047_08", ColorGreen},//Чистый приведенный доход дисконтированный (NPV) - руб.
            {"2047_09", ColorGreen},//"Дисконтированный срок окупаемости (РВР), мес.")},
            {"2047_14", ColorGreen},//Точка безубыточности, м.
            {"2047_15", ColorGreen},//Точка безубыточности, месяц
            {"2047_16", ColorGreen},//Точка безубыточности, в ходе месяца выхода на точку безубыточности, дней",
            {"2047_17", ColorGreen},//"Внутренняя норма рентабельности (IRR) за период расчета"
        };

        /// <summary>
        /// Number of decimal places to show for each parameter code.
        /// </summary>
        public static readonly IDictionary<string, int> ParPrecisionMap = new Dictionary<string, int>
        {
            {"2047_02", 2},
            {"2047_07", 2},
            {"2047_04", 2},
            {"2047_10", 1},
            {"2020_16", 2},
            {"2020_15", 2},
            {"2020_35", 2},
            {"2020_36", 2},
            {"2020_34", 2},
            {"2020_46", 2},
            {"2020_13", 2},
            {"2045_38", 2},
            {"2045_40", 1},
            {"2045_08", 1},
            {"2045_31", 1},
            {"2045_12", 2},
            {"2045_11", 2},
            {"2045_10", 0},
            {"2045_09", 1},
            {"2045_14", 0},
            {"2045_37", 0},
            {"2045_16", 0},
            {"2045_17", 2},
            { "2047_13", 2},
            { "2047_14", 1},
        };

        public const string НеЗаведеноВСмб = "Не заведено в СМБ";

        public const string ВЦеломПоКомпании = "В целом по компании";
        /// <summary>
        /// 24 × 60 × 60 seconds.
        /// </summary>
        private const double SecsPerDay = 86400;

        private const string ColorRed = "red";
        private const string ColorGreen = "green";
        private const string ColorNone = "";

        // для ПарВал
        private const string SrcParСумма = "Сумма";

        private const string UomMlnRub = "млн. руб.";

        public static ParameterOut[] GetFinParameterOuts(
            IIdentity identity,
            DrillTypeEnum drillType,
            WellStateEnum wellState,
            DateTime start,
            DateTime end,
            string[] parameter,
            ParameterOut.PeriodGroupModeEnum periodBy,
            ParameterOut.ObjectGroupModeEnum targetObject,
            Dn7GsEnum? dn7Gs = null,
            Dn7NnsEnum? dn7Nns = null,
            WellCategoryEnum? categories = null,
            Dn7WellTypeEnum? profiles = null,
            Guid? branchId = null,
            Guid? localityId = null,
            Guid? clusterId = null,
            Guid? wellId = null,
            bool? lastParValueOnly = null)
        {
            bool parametersSpecified = true;
            // A null or empty selection means all financial charts. The parametersSpecified flag
            // records this, and the extra uncategorized rows below are added only in that case.
            if (parameter == null || !parameter.Any())
            {
                var chartInfos = GetFinChartInfos(identity);
                parameter = chartInfos.Select(f => f.Id).ToArray();
                parametersSpecified = false;
            }

            // Both an empty Guid and the company-wide owner id mean no branch filter, so the data
            // covers the whole company.
            if (branchId == Guid.Empty || branchId == REF_well_owner.ПАО_ГАЗПРОМ_НЕФТЬ)
                branchId = null;

            // start and end are passed by ref and may be changed here. The previous-period bounds
            // below are derived from the adjusted values, so this call must come first.
            CheckStartEndDates(ref start, ref end);

            #region Вычисление даты сравнения

            GetPrevStartEnd(start, end, periodBy, lastParValueOnly, out var prevStart, out var prevEnd);
            // monthDelta moves the as-of date for the comparison query back from end. For example,
            // with end on 31 March and monthDelta of 1, AddMonths gives the last day of February,
            // because the day is clamped to the month's length.
            var monthDelta = GetMonthDelta(periodBy, out _, out _);

            #endregion // Вычисление даты сравнения

            // Последние значения
            var actualParameterValues =
                GetCostParametersValues2(
                        identity, drillType, wellState, start, end, parameter, periodBy, targetObject, DateTime.Now, dn7Gs, dn7Nns, categories, profiles,
                        branchId, localityId, clusterId, wellId)
                    .ToList();

            // Значения для дат минус интервал
            var minusParameterValues =
                GetCostParametersValues2(
                    identity, drillType, wellState, prevStart, prevEnd, parameter, periodBy, targetObject, end.AddMonths(-monthDelta), dn7Gs, dn7Nns,
                    categories, profiles,
                    branchId, localityId, clusterId, wellId);

            // актуальным параметрам присвоим ссылки на значения из минус интервала
            RoundAndAssignPrevValues(actualParameterValues, minusParameterValues);

            // The extra rows are added only when lastParValueOnly is exactly true, so null counts
            // as false, and only for financial readers.
            if (lastParValueOnly == true && CrsDataHelper.IsFinReader(identity))
            {
                #region Доп. вычисляемые показатели нераспределенных фин. затрат и нераспределенных календарных времен
                //Если выбраны ВСЕ фин.параметры, то вычисляем доп. вычисляемые показатели по нераспределенным фин. затратам
                //и нераспределенным календарным времен
                if (!parametersSpecified)
                {
                    //А если дополнительно, выбрана вкладка "Фин" (по компании / по обществам), тогда вычисляем
                    if (targetObject == ParameterOut.ObjectGroupModeEnum.ByAll
                        || targetObject == ParameterOut.ObjectGroupModeEnum.ByBranch)
                    {
                        //Выбираем Группу по компании, на которую жмут (если такая есть)
                        string[] groupCompanyCodes = null;
                        // Without a branch, groupCompanyCodes stays null for both the current and
                        // previous uncategorized queries.
                        if (branchId != null)
                        {
                            groupCompanyCodes = CrsIntegrationHelper.GetSapBeFromVelnenixCompany(branchId.Value);
                        }

                        //Получаем расчетные доп. фин. параметры нераспределенных фин. затрат
                        ParameterOut[] uncategorizedActualData = GetUncategorizedData(identity, start, end, groupCompanyCodes);
                        // The previous period uses the same company codes as the current one, so
                        // the two values compare the same scope.
                        ParameterOut[] uncategorizedData = GetUncategorizedData(identity, prevStart, prevEnd, groupCompanyCodes);
                        // Previous values are linked before AddRange, so the appended rows already
                        // carry their comparison values.
                        RoundAndAssignPrevValues(uncategorizedActualData, uncategorizedData);
                        actualParameterValues.AddRange(uncategorizedActualData);
                    }
                }

                //Если выбраны ВСЕ фин.параметры и по скважинам, то вычисляем нераспределенное календарное время
                if (!parametersSpecified && wellState == WellStateEnum.Calc)
                {
                    ParameterOut[] uncategorizedActualTime = GetCalendarData(identity, drillType, start, end, branchId, localityId, clusterId, wellId);
                    ParameterOut[] uncategorizedTime = GetCalendarData(identity, drillType, prevStart, prevEnd, branchId, localityId, clusterId, wellId);
                    RoundAndAssignPrevValues(uncategorizedActualTime, uncategorizedTime);
                    actualParameterValues.AddRange(uncategorizedActualTime);
                }
                #endregion //Доп. вычисляемые показатели нераспределенных фин. затрат и нераспределенных календарных времен
            }
            // Result order: regular parameter values first, then uncategorized costs, then
            // uncategorized calendar time.
            return actualParameterValues.ToArray();
        }

        public static ChartParameterInfo[] GetCostParameters(IIdentity identity)
        {
            // The list is filled only on the first call that finds it empty, and every later
            // caller gets the same contents whatever identity it passes. The lock keeps two first
            // callers from both adding the parameters.
            lock (CostParameters)
            {
                if (!CostParameters.Any())
                {
                    var res = GetFinChartInfos(identity)
                        .SelectMany(f => f.Parameters)
                        .ToArray();
                    CostParameters.AddRange(res);
                }
                // Returns a new array, so callers cannot add to or remove from the shared list.
                // The ChartParameterInfo objects in it are still shared.
                return CostParameters.ToArray();
            }
        }

        /// <summary> Создает описание всех сущностей по этапам работ, для которых есть доступ к фин.данным</summary>
        /// <param name="identity"> автентификационные данные пользователя </param>
        /// <returns> Все сущности по этапам работ, для которых есть доступ к фин.данным</returns>
        public static ChartInfo[] GetFinChartInfos(IIdentity identity)
        {
            using (var db = CrsDataHelper.CreateWellsiteContext(null))
            {
                // Only top-level calculation sets (those with no parent) become charts.
                var calculationSets = db
                    .CrsGetTableFromCache(selector: (TblSapCalculationSet f) => f)
                    .Where(f => f.uidParent == null)
                    .ToList();

                var chartInfos = new List<ChartInfo>
                {
                    new ChartInfo
                    {
                        // Chart and parameter Ids are the set Guid in upper case. The profile
                        // variants prefix it with the enum name, so for a given set the Gs
                        // parameter Id is "Gs" followed by the same upper-case Guid as the hidden
                        // total.
                        Id = TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant(),
                        SetId = TblSapCalculationSet.СтроительствоСкважины,
                        Name = "Стоимость скважины",
                        Order = 0,
                        Parameters = new[]
                        {
                            new ChartParameterInfo
                            {
                                // Unlike the per-set charts and the "Нераспределено" chart, the
                                // building-cost parameters carry no SetsIds.
                                Id = Dn7WellTypeEnum.Gs + TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant(),
                                Name = "Стоимость скважины, ГС",
                                Uom = "млн.руб",
                                ProfileType = Dn7WellTypeEnum.Gs
                            },
                            new ChartParameterInfo
                            {
                                Id = Dn7WellTypeEnum.Nns + TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant(),
                                Name = "Стоимость скважины, ННС",
                                Uom = "млн.руб",
                                ProfileType = Dn7WellTypeEnum.Nns
                            },
                            new ChartParameterInfo
                            {
                                Id = TblSapCalculationSet.СтроительствоСкважины.ToString().ToUpperInvariant(),
                                Name = "Стоимость скважины",
                                Uom = "млн.руб",
                                Hidden = true
                            }
                        }
                    }
                };

                // Known sets come first in a fixed sequence: Вмр, Бурение, Освоение, Грп. All
                // others share int.MaxValue, and because OrderBy is stable they keep the order the
                // cache returned.
                foreach (var set in calculationSets.OrderBy(f => f.dbid == TblSapCalculationSet.Вмр ? 0
                                                            : f.dbid == TblSapCalculationSet.Бурение ? 1
                                                            : f.dbid == TblSapCalculationSet.Освоение ? 2
                                                            : f.dbid == TblSapCalculationSet.Грп ? 3 : int.MaxValue))
                {
                    // Every chart has Order 0, so display order follows list position: building
                    // cost first, then the sorted sets, then "Нераспределено" last.
                    ChartInfo info = new ChartInfo
                    {
                        Id = set.dbid.ToString().ToUpperInvariant(),
                        SetId = set.dbid,
                        Name = set.name,
                        Order = 0,
                        Parameters = new[]
                        {
                            new ChartParameterInfo
                            {
                                Id = Dn7WellTypeEnum.Gs + set.dbid.ToString().ToUpperInvariant(),
                                Name = set.name + ", ГС",
                                Uom = "млн.руб",
                                SetsIds = new[] {set.dbid},
                                ProfileType = Dn7WellTypeEnum.Gs
                            },
                            new ChartParameterInfo
                            {
                                Id = Dn7WellTypeEnum.Nns + set.dbid.ToString().ToUpperInvariant(),
                                Name = set.name + ", ННС",
                                Uom = "млн.руб",
                                SetsIds = new[] {set.dbid},
                                ProfileType = Dn7WellTypeEnum.Nns
                            },
                            new ChartParameterInfo
                            {
                                Id = set.dbid.ToString().ToUpperInvariant(),
                                Name = set.name,
                                Uom = "млн.руб",
                                SetsIds = new[] {set.dbid},
                                Hidden = true
                            }
                        }
                    };
                    chartInfos.Add(info);
                }

                // The "Нераспределено" chart is always appended after every set from the table.
                chartInfos.Add(
                    new ChartInfo
                    {
                        Id = TblSapCalculationSet.СтроительствоСкважиныПрочие.ToString().ToUpperInvariant(),
                        SetId = TblSapCalculationSet.СтроительствоСкважиныПрочие,
                        Name = "Нераспределено",
                        Order = 0,
                        Parameters = new[]
                        {
                            new ChartParameterInfo
                            {
                                Id = Dn7WellTypeEnum.Gs + TblSapCalculationSet.СтроительствоСкважиныПрочие.ToString().ToUpperInvariant(),
                                Name = "Нераспределено, ГС",
                                Uom = "млн.руб",
                                SetsIds = new[] {TblSapCalculationSet.СтроительствоСкважиныПрочие},
                                ProfileType = Dn7WellTypeEnum.Gs
                            },
                            new ChartParameterInfo
                            {
                                Id = Dn7WellTypeEnum.Nns + TblSapCalculationSet.СтроительствоСкважиныПрочие.ToString().ToUpperInvariant(),
                                Name = "Нераспределено, ННС",
                                Uom = "млн.руб",
                                SetsIds = new[] {TblSapCalculationSet.СтроительствоСкважиныПрочие},
                                ProfileType = Dn7WellTypeEnum.Nns
                            },
                            new ChartParameterInfo
                            {
                                Id = TblSapCalculationSet.СтроительствоСкважиныПрочие.ToString().ToUpperInvariant(),
                                Name = "Нераспределено",
                                Uom = "млн.руб",
                                SetsIds = new[] {TblSapCalculationSet.СтроительствоСкважиныПрочие},
                                Hidden = true
                            }
                        }
                    }
                );

                foreach (var chartInfo in chartInfos)
                {
                    // Trend states are overwritten for every chart here, including the fixed first
                    // and last ones.
                    chartInfo.TrendWellStates = new[] { WellStateEnum.InConstruct, WellStateEnum.InProjected };
                }

                return chartInfos.ToArray();
            }
        }
    }
}
