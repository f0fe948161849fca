using System;

namespace Crs.Db
{
  /// <summary>
  /// Сумма проводок SAP по набору затрат: ДЗО, СПП, скважина, категория/подкатегория, подрядчик, договор, период
  /// (строится запросом над CRS_v_sap_transaction и дополняется CrsDataHelper.InitIvSapAmmountBySets)
  /// </summary>
  public class IvSapAmmountBySet
  {
    /// <summary>Скважина (ГТМ) СМБ; Guid.Empty — СПП не сопоставлен</summary>
    public Guid VelnenixGtmId { get; set; }
    public string VelnenixWellName { get; set; }
    /// <summary>Код СПП</summary>
    public string WorkBreakdownStructure { get; set; }
    public string WorkBreakdownStructureName { get; set; }
    public string CostCategoryName { get; set; }
    public string CostItemName { get; set; }
    /// <summary>Код поставщика SAP</summary>
    public string SapContractorId { get; set; }
    public string SapContractorName { get; set; }
    /// <summary>Компания СМБ поставщика</summary>
    public Guid? VelnenixContractorId { get; set; }
    /// <summary>Наименование поставщика по учетным данным</summary>
    public string ContractorAcc { get; set; }
    /// <summary>Внутренний номер договора</summary>
    public string ContractId { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string SapDzoCode { get; set; }
    /// <summary>Компания СМБ поставщика строки (сверяется с поставщиком договора) — то же, что VelnenixContractorId</summary>
    public Guid? CoCodeId => VelnenixContractorId;

    /// <summary>Категория затрат (TblSapCalculationSet.dbid)</summary>
    public Guid UidSet { get; set; }
    public string SetName { get; set; }
    /// <summary>Подкатегория затрат (TblSapCalculationSet.dbid)</summary>
    public Guid UidSubSet { get; set; }
    public string SubSetName { get; set; }

    /// <summary>
    /// Date reads Year, Month and Day together. A Month or Day of 0 means the first month or the
    /// first day.
    /// </summary>
    public int Year { get; set; }
    public int Month { get; set; }
    public int Day { get; set; }
    /// <summary>Сумма, руб.</summary>
    public double Ammount { get; set; }

    public string SpgVelnenixIdentity { get; set; }
    public int? SpgRank { get; set; }
    public string InvestProgName { get; set; }
    public string AreaName { get; set; }

    /// <summary>СПП строки (сравнивается с СПП предыдущей строки) — то же, что WorkBreakdownStructure</summary>
    public string PrevSapSPP => WorkBreakdownStructure;
    public string SppName { get; set; }
    public int? Dn7Type { get; set; }
    public int? Dn7SubType { get; set; }
    public string Dn7TypeName { get; set; }
    public string Dn7SubTypeName { get; set; }

    /// <summary>Дата периода (Year, Month, Day; пустые месяц и день — первое число)</summary>
    public DateTime Date
    {
      get
      {
        // Years outside the DateTime range give DateTime.MinValue instead of throwing. This
        // includes an unset Year of 0.
        if (Year < DateTime.MinValue.Year || Year > DateTime.MaxValue.Year)
        {
          return DateTime.MinValue;
        }
        // Month is clamped rather than rejected: 0 becomes January and 13 becomes December.
        var month = Math.Min(Math.Max(Month, 1), 12);
        // Day is clamped to the length of the month. For example, Year 2023, Month 2, Day 31 gives
        // February 28, and Day 0 gives the 1st.
        var day = Math.Min(Math.Max(Day, 1), DateTime.DaysInMonth(Year, month));
        return new DateTime(Year, month, day);
      }
    }

    /// <summary>Позиция (СПП) — то же, что WorkBreakdownStructure</summary>
    public string uidPosition => WorkBreakdownStructure;

    /// <summary>Набор расчета — то же, что UidSubSet</summary>
    public Guid uidCalculationSet => UidSubSet;

    /// <summary>Сумма с комиссией — то же, что Ammount</summary>
    public double ammountWithComission => Ammount;
  }

  /// <summary>
  /// Статистика проводок SAP по ключу (ДЗО, подрядчик, вид затрат, статья, услуга ЕКУБРД, единица измерения)
  /// </summary>
  public class TransactionStat : crs.Helpers.CrsIntegrationHelper.TransactionStatBase
  {
    /// <summary>
    /// All three flags (FromTransactions, FromSetItems, Uncategorized) stay false.
    /// </summary>
    public TransactionStat()
    {
    }

    /// <param name="fromTransactions">строка получена из проводок SAP</param>
    /// <param name="fromSetItems">ключ есть в элементах наборов расчета</param>
    /// <param name="uncategorized">ключ не входит ни в один набор расчета</param>
    public TransactionStat(bool fromTransactions, bool fromSetItems, bool uncategorized)
    {
      FromTransactions = fromTransactions;
      FromSetItems = fromSetItems;
      Uncategorized = uncategorized;
    }

    public bool FromTransactions { get; set; }
    public bool FromSetItems { get; set; }
    public bool Uncategorized { get; set; }
  }

  /// <summary>
  /// Настройка категорий затрат SAP: наборы, их элементы и статистика проводок по ключам затрат
  /// </summary>
  public class SapCalculationSetInfo
  {
    public TblSapCalculationSet[] Sets { get; set; }
    /// <summary>
    /// Rows of CRS_sap_calculation_set_items. Transactions below uses the same type, but its
    /// statistics live only in the NotColumn fields.
    /// </summary>
    public TblSapCalculationSetItems[] SetItems { get; set; }
    /// <summary>Ключи затрат из проводок со статистикой (Uncategorized — ключ не входит в наборы)</summary>
    public TblSapCalculationSetItems[] Transactions { get; set; }
  }
}
