using System;
using System.Linq;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Проводка SAP по СПП (элементу структуры проекта). Загружается из XML-пакетов веб-службы САПФИР
  /// (CrsIntegrationHelper.InsertOrUpdate2 → ProcessSapTable); должна переживать XmlSerializer.
  /// </summary>
  public class CRS_SapTransaction
  {
    /// <summary>Код СПП (WBS)</summary>
    [PrimaryKey(0)]
    public string WorkBreakdownStructure { get; set; }
    /// <summary>Исходный документ (пустая строка, если не задан)</summary>
    [PrimaryKey(1)]
    public string SourceDocument { get; set; }
    /// <summary>Номер документа (пустая строка, если не задан)</summary>
    [PrimaryKey(2)]
    public string DocumentNumber { get; set; }
    /// <summary>Позиция документа (пустая строка, если не задана)</summary>
    [PrimaryKey(3)]
    public string PositionCode { get; set; }

    /// <summary>
    /// The key is the four string columns above. A missing part is an empty string, never null, so
    /// null and empty name the same transaction.
    /// </summary>
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    /// <summary>Идентификатор пакета (запроса) SAP</summary>
    public string RequestId { get; set; }
    public DateTime? TransactionDate { get; set; }
    public string Period { get; set; }
    public string Group { get; set; }
    public string Well { get; set; }
    public string Deposit { get; set; }
    public string DepositName { get; set; }
    /// <summary>Сумма, руб.</summary>
    public decimal Ammount { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitOfMeasure { get; set; }
    /// <summary>Вид затрат (КВР)</summary>
    public string CostCategory { get; set; }
    public string CostCategoryName { get; set; }
    /// <summary>Статья затрат</summary>
    public string CostItem { get; set; }
    public string CostItemName { get; set; }
    /// <summary>Услуга ЕКУБРД</summary>
    public string EkubrdService { get; set; }
    public string EkubrdServiceName { get; set; }
    /// <summary>Признак удаления</summary>
    public string DeletionMark { get; set; }
    /// <summary>Неподтвержденный документ закупки</summary>
    public string UnconfirmedPurchaseDocument { get; set; }
    public DateTime? ChargeDate { get; set; }
    public DateTime? DocumentDate { get; set; }
    /// <summary>Код поставщика (кредитора) SAP</summary>
    public string Contractor { get; set; }
    public string ContractorName { get; set; }
    public string ExternalContract { get; set; }
    /// <summary>Признак документа начисления (i-маркировка)</summary>
    public string ChargeDocumentMark { get; set; }
    public DateTime? ActDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string DzoCode { get; set; }
    public string DzoName { get; set; }
    public string WellType { get; set; }
    public string WellTypeName { get; set; }
    public string CommissionMark { get; set; }
    /// <summary>Внутренний номер договора</summary>
    public string InternalContract { get; set; }
    public string Plant { get; set; }
    public string PlantName { get; set; }
    public string WorkBreakdownStructureName { get; set; }
    public string orderText { get; set; }

    /// <summary>Категория затрат (корневой набор TblSapCalculationSet), вычисляется UpdateCostCategories</summary>
    public Guid? calculatedCategory { get; set; }
    /// <summary>Подкатегория затрат (дочерний набор TblSapCalculationSet)</summary>
    public Guid? calculatedSubCategory { get; set; }

    /// <summary>
    /// Содержимое проводки без служебных полей (кто и когда загрузил) и без исходного документа одной строкой:
    /// у одинаковых по существу проводок строки равны (дубли позиции различаются только исходным документом).
    /// </summary>
    public string ContentKey()
    {
      // Field order is part of the result, so keys built before and after a change to this list
      // cannot be compared. SourceDocument and the audit fields are left out, so rows that differ
      // only there give equal keys. Nulls become empty strings. InvariantCulture keeps the text
      // independent of server culture: 1234.50m gives "1234.50", never "1234,50". Decimal scale
      // still counts, so 1234.5m and 1234.50m give different keys.
      return string.Join("|", new object[]
      {
        WorkBreakdownStructure, DocumentNumber, PositionCode, TransactionDate, Period, Group, Well,
        Deposit, DepositName, Ammount, Quantity, UnitOfMeasure, CostCategory, CostCategoryName, CostItem, CostItemName,
        EkubrdService, EkubrdServiceName, DeletionMark, UnconfirmedPurchaseDocument, ChargeDate, DocumentDate, Contractor,
        ContractorName, ExternalContract, ChargeDocumentMark, ActDate, DeliveryDate, DzoCode, DzoName, WellType,
        WellTypeName, CommissionMark, InternalContract, Plant, PlantName, WorkBreakdownStructureName, orderText,
      }.Select(f => f == null ? "" : Convert.ToString(f, System.Globalization.CultureInfo.InvariantCulture)));
    }
  }

  /// <summary>
  /// Позиция договора (документа закупки) SAP. Загружается из XML-пакетов веб-службы САПФИР.
  /// </summary>
  public class CRS_SapContract
  {
    /// <summary>Документ закупки (пустая строка, если не задан)</summary>
    [PrimaryKey(0)]
    public string PurchaseDocument { get; set; }
    /// <summary>Позиция документа закупки (пустая строка, если не задана)</summary>
    [PrimaryKey(1)]
    public string PurchaseDocumentItem { get; set; }

    /// <summary>
    /// Keyed by document and item. As with transactions, a missing part is an empty string, not
    /// null.
    /// </summary>
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    public string RequestId { get; set; }
    public string Customer { get; set; }
    public string Deposit { get; set; }
    public string DepositName { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string DzoCode { get; set; }
    public string DzoName { get; set; }
    public string EkubrdServiceName { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string Group { get; set; }
    public string InternalCurrency { get; set; }
    public string Material { get; set; }
    public decimal? NetPrice { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitOfMeasurement { get; set; }
    public string Plant { get; set; }
    public string PrincipalContract { get; set; }
    /// <summary>Код поставщика SAP</summary>
    public string Vendor { get; set; }
    public string VendorName { get; set; }
    public string Well { get; set; }
    public string WorkBreakdownStructure { get; set; }
    public string ExternalContractNumber { get; set; }
  }

  /// <summary>
  /// Поставщик (кредитор) SAP и его сопоставление с компанией СМБ
  /// </summary>
  public class CRS_SapVendor
  {
    /// <summary>Код поставщика SAP</summary>
    [PrimaryKey]
    public string code { get; set; }
    /// <summary>
    /// A vendor with a null uidVelnenixCompany is not yet matched to a company.
    /// </summary>
    public string VendorName { get; set; }
    /// <summary>Компания СМБ (REF_company.dbid)</summary>
    public Guid? uidVelnenixCompany { get; set; }

    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  /// <summary>
  /// СПП (элемент структуры проекта) SAP и его сопоставление со скважиной СМБ
  /// </summary>
  public class CRS_sap_spp
  {
    /// <summary>Код СПП</summary>
    [PrimaryKey]
    public string uidSpp { get; set; }
    /// <summary>Скважина (ГТМ) СМБ</summary>
    public Guid? uidVelnenixGtm { get; set; }
    /// <summary>Сопоставление со скважиной задано вручную: автоматическое сопоставление его не меняет</summary>
    public bool manualVelnenixWell { get; set; }
    /// <summary>СПП не относится к затратам скважины (окончание кода F/K/N/H/P)</summary>
    public bool notCostSpp { get; set; }
    /// <summary>
    /// Deleted and notCostSpp SPPs stay in the table. CRS_v_sap_transaction marks their
    /// transactions with IsExcludedSpp instead of dropping them.
    /// </summary>
    public bool isDeleted { get; set; }
    public Guid? uidVelnenixLocality { get; set; }

    public string SppName { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP</summary>
    public string DzoCode { get; set; }
    public string DepositName { get; set; }
    public string ParsedDepositName { get; set; }
    public string ClusterName { get; set; }
    public string ParsedClusterName { get; set; }
    /// <summary>
    /// WellName comes from SAP and ManualWellName from a user. Well below prefers ManualWellName
    /// unless it is null or whitespace.
    /// </summary>
    public string WellName { get; set; }
    public string ParsedWellName { get; set; }
    public string ManualWellName { get; set; }
    /// <summary>Тип скважины SAP (WellType проводок, "01" — горизонтальная)</summary>
    public string sapWellType { get; set; }

    public DateTime? minTransactionDate { get; set; }
    public DateTime? maxTransactionDate { get; set; }
    /// <summary>Тип по ДН-7: 0 — ГС, 1 — ННС</summary>
    public int? dn7Type { get; set; }
    public int? dn7SubType { get; set; }
    /// <summary>Доля МТО/ТЗР СПП, отнесенная на бурение</summary>
    public decimal? mtoTzrDrilling { get; set; }
    /// <summary>Доля МТО/ТЗР СПП, отнесенная на освоение</summary>
    public decimal? mtoTzrOsvoenie { get; set; }

    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    /// <summary>Месторождение СПП: разобранное из наименования, иначе из SAP</summary>
    [NotColumn]
    public string Location => string.IsNullOrWhiteSpace(ParsedDepositName) ? DepositName : ParsedDepositName;

    /// <summary>Скважина СПП: заданная вручную, иначе из SAP</summary>
    [NotColumn]
    public string Well => string.IsNullOrWhiteSpace(ManualWellName) ? WellName : ManualWellName;
  }

  /// <summary>
  /// Проводки SAP для аналитики (представление над CRS_SapTransaction): скважина — через СПП,
  /// категории затрат без пустых значений, цель бурения, признаки кредитовых проводок и исключенных СПП
  /// </summary>
  public class CRS_v_sap_transaction
  {
    /// <summary>
    /// View rows have no key, so this mapping is read-only. Ammount is negative for credit
    /// postings, so a plain sum over all rows already nets them out.
    /// </summary>
    public string WorkBreakdownStructure { get; set; }
    public string WorkBreakdownStructureName { get; set; }
    public string SourceDocument { get; set; }
    public string DocumentNumber { get; set; }
    public string PositionCode { get; set; }
    public string RequestId { get; set; }
    public DateTime? TransactionDate { get; set; }
    public string Period { get; set; }
    public string Group { get; set; }
    public string Well { get; set; }
    public string Deposit { get; set; }
    public string DepositName { get; set; }
    public decimal Ammount { get; set; }
    public decimal? Quantity { get; set; }
    public string UnitOfMeasure { get; set; }
    public string CostCategory { get; set; }
    public string CostCategoryName { get; set; }
    public string CostItem { get; set; }
    public string CostItemName { get; set; }
    public string EkubrdService { get; set; }
    public string EkubrdServiceName { get; set; }
    public string DeletionMark { get; set; }
    public string UnconfirmedPurchaseDocument { get; set; }
    public DateTime? ChargeDate { get; set; }
    public DateTime? DocumentDate { get; set; }
    public string Contractor { get; set; }
    public string ContractorName { get; set; }
    public string ExternalContract { get; set; }
    public string ChargeDocumentMark { get; set; }
    public DateTime? ActDate { get; set; }
    public DateTime? DeliveryDate { get; set; }
    public string DzoCode { get; set; }
    public string DzoName { get; set; }
    public string WellType { get; set; }
    public string WellTypeName { get; set; }
    public string CommissionMark { get; set; }
    public string InternalContract { get; set; }
    public string Plant { get; set; }
    public string PlantName { get; set; }
    /// <summary>
    /// calculatedCategory below is non-nullable, unlike in CRS_SapTransaction. The view puts
    /// СтроительствоСкважиныПрочие in place of a missing category.
    /// </summary>
    public string orderText { get; set; }

    /// <summary>Категория затрат; без категории — TblSapCalculationSet.СтроительствоСкважиныПрочие</summary>
    public Guid calculatedCategory { get; set; }
    /// <summary>Подкатегория затрат; без подкатегории — TblSapCalculationSet.СтроительствоСкважиныПрочие</summary>
    public Guid calculatedSubCategory { get; set; }
    /// <summary>Скважина (ГТМ) СМБ, с которой сопоставлен СПП проводки</summary>
    public Guid? uidVelnenixGtm { get; set; }
    /// <summary>Цель бурения (коды DrillTypeEnum; DrillType.ООНБ — СПП без скважины и без цели бурения)</summary>
    public int? DrillType { get; set; }
    /// <summary>Кредитовая проводка (отрицательная сумма: сторно, перенос затрат в ОС)</summary>
    public bool IsCreditPc { get; set; }
    /// <summary>СПП исключен из затрат скважин (notCostSpp или удален)</summary>
    public bool IsExcludedSpp { get; set; }
  }

  /// <summary>
  /// Цель бурения проводки SAP (CRS_v_sap_transaction.DrillType): коды DrillTypeEnum и ООНБ
  /// </summary>
  public static class DrillType
  {
    /// <summary>
    /// Codes are taken from DrillTypeEnum so they compare directly with it. ООНБ uses 99, which
    /// must stay clear of every DrillTypeEnum value.
    /// </summary>
    public const int Оценочное = (int)DrillTypeEnum.Appraisal;
    public const int ОценочноЭксплуатационное = (int)DrillTypeEnum.EvaluationProduction;
    public const int Нагнетательное = (int)DrillTypeEnum.Injection;
    /// <summary>Объекты общего назначения: СПП не сопоставлен со скважиной и не содержит цели бурения</summary>
    public const int ООНБ = 99;
  }

  /// <summary>
  /// Набор (категория или подкатегория) расчета затрат SAP: дерево по uidParent
  /// </summary>
  [Table("CRS_sap_calculation_set", IsColumnAttributeRequired = false)]
  public class TblSapCalculationSet : ITblBase
  {
    /// <summary>Стоимость строительства скважины: все наборы (строки в таблице нет)</summary>
    public static readonly Guid СтроительствоСкважины = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A00");
    /// <summary>Затраты без категории: «Прочие» / «Нераспределено» (строки в таблице нет)</summary>
    public static readonly Guid СтроительствоСкважиныПрочие = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A01");

    /// <summary>
    /// These Guid fields must stay above Dn7Categories and DefaultSets. Static initializers run in
    /// textual order, so a set built before these fields are assigned would hold Guid.Empty.
    /// </summary>
    public static readonly Guid Вмр = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A10");
    public static readonly Guid ВмрУслуги = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A11");
    public static readonly Guid ВмрМтоТзр = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A12");

    public static readonly Guid Бурение = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A20");
    public static readonly Guid БурениеУслугиБуровогоПодрядчика = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A21");
    public static readonly Guid БурениеСервисы = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A22");
    public static readonly Guid БурениеМТО_ТЗР = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A23");

    public static readonly Guid Освоение = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A30");
    public static readonly Guid ОсвоениеУслуги = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A31");
    public static readonly Guid ОсвоениеМтоТзр = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A32");

    public static readonly Guid Грп = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A40");
    public static readonly Guid ГрпУслуги = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A41");
    public static readonly Guid ГрпМтоТзр = new Guid("3C7A2E10-5B1D-4E8F-A9C0-7D2B6E4F1A42");

    /// <summary>
    /// Категории затрат, входящие в стоимость скважины по ДН-7
    /// </summary>
    public static readonly Guid[] Dn7Categories = { Вмр, Бурение, Освоение, Грп };

    /// <summary>
    /// Наборы по умолчанию (дерево: категории и их подкатегории); CheckRootSapCategories поддерживает их в таблице
    /// </summary>
    public static readonly TblSapCalculationSet[] DefaultSets =
    {
      Category(Вмр, "ВМР",
        Item(ВмрУслуги, "Вышкомонтажные работы"),
        Item(ВмрМтоТзр, "МТО и ТЗР", isMto: true)),
      Category(Бурение, "Бурение",
        Item(БурениеУслугиБуровогоПодрядчика, "Услуги бурового подрядчика",
          companyLines: Integration.Velnenix.ref_company_line.бурение_скважин),
        Item(БурениеСервисы, "Сервисы при бурении"),
        Item(БурениеМТО_ТЗР, "МТО и ТЗР", isMto: true)),
      Category(Освоение, "Освоение",
        Item(ОсвоениеУслуги, "Услуги по освоению"),
        Item(ОсвоениеМтоТзр, "МТО и ТЗР", isMto: true)),
      Category(Грп, "ГРП",
        Item(ГрпУслуги, "Услуги ГРП"),
        Item(ГрпМтоТзр, "МТО и ТЗР", isMto: true)),
    };

    /// <summary>
    /// On rows loaded from the table, Sets and uidCompanyLine are null. Only DefaultSets fills
    /// them.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>Родительский набор (категория); null — категория верхнего уровня</summary>
    public Guid? uidParent { get; set; }
    public string name { get; set; }
    /// <summary>Локализованное наименование</summary>
    public Guid locName { get; set; }
    /// <summary>Набор МТО/ТЗР (делится между бурением и освоением)</summary>
    public bool isMto { get; set; }

    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    /// <summary>Дочерние наборы (только у наборов по умолчанию)</summary>
    [NotColumn]
    public TblSapCalculationSet[] Sets { get; set; }

    /// <summary>Линии (виды сервиса) подрядчиков, затраты которых относятся к набору (REF_company_line.dbid)</summary>
    [NotColumn]
    public Guid[] uidCompanyLine { get; set; }

    /// <summary>
    /// Sets uidParent on each child, so a child passed to two categories would keep only the last
    /// parent. The category itself keeps a null uidParent as a root.
    /// </summary>
    private static TblSapCalculationSet Category(Guid dbid, string name, params TblSapCalculationSet[] sets)
    {
      foreach (var set in sets)
      {
        set.uidParent = dbid;
      }
      return new TblSapCalculationSet { dbid = dbid, name = name, Sets = sets };
    }

    /// <summary>
    /// Leaves get an empty Sets array so callers can iterate without a null check. With no company
    /// lines, uidCompanyLine is null rather than an empty array.
    /// </summary>
    private static TblSapCalculationSet Item(Guid dbid, string name, bool isMto = false, params Guid[] companyLines)
    {
      return new TblSapCalculationSet
      {
        dbid = dbid,
        name = name,
        isMto = isMto,
        Sets = new TblSapCalculationSet[0],
        uidCompanyLine = companyLines.Length == 0 ? null : companyLines,
      };
    }
  }

  /// <summary>
  /// Элемент набора расчета затрат SAP: ключ (вид затрат, статья, услуга ЕКУБРД) → набор.
  /// В GetSapCalculationSetInfo тот же класс несет статистику проводок по ключу.
  /// </summary>
  [Table("CRS_sap_calculation_set_items", IsColumnAttributeRequired = false)]
  public class TblSapCalculationSetItems : ITblBase
  {
    /// <summary>
    /// In the table, the triple CostCategoryItem, CostItem, EkubrdService maps to uidSet. The
    /// statistics fields below are never saved.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>Набор (TblSapCalculationSet.dbid)</summary>
    public Guid uidSet { get; set; }
    /// <summary>Вид затрат (CRS_SapTransaction.CostCategory)</summary>
    public string CostCategoryItem { get; set; }
    public string CostItem { get; set; }
    public string EkubrdService { get; set; }

    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    [NotColumn] public string CategoryItemName { get; set; }
    [NotColumn] public string CostItemName { get; set; }
    [NotColumn] public string EcuBrdServiceName { get; set; }
    /// <summary>Подрядчики проводок (через запятую)</summary>
    [NotColumn] public string ContractorName { get; set; }
    /// <summary>ДЗО проводок (через запятую)</summary>
    [NotColumn] public string DzoName { get; set; }
    /// <summary>ДЗО СМБ проводок</summary>
    [NotColumn] public Guid[] VelnenixDzos { get; set; }
    /// <summary>Единицы измерения проводок (через запятую)</summary>
    [NotColumn] public string Uoms { get; set; }
    /// <summary>Дата первой проводки</summary>
    [NotColumn] public DateTime TransactionDate { get; set; }
    /// <summary>
    /// Not columns, so they are ignored on insert and update. TransactionCount is long.
    /// </summary>
    [NotColumn] public decimal Ammount { get; set; }
    [NotColumn] public long TransactionCount { get; set; }
    /// <summary>Ключ не входит ни в один набор</summary>
    [NotColumn] public bool Uncategorized { get; set; }
  }

  /// <summary>
  /// Договор (документ СЭД Lotus или договор SAP BW)
  /// </summary>
  public class CRS_doc_contract
  {
    /// <summary>Идентификатор; совпадает с CRS_doc_object.dbid</summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>Родительский договор (для приложений, протоколов и доп. соглашений)</summary>
    public Guid? uidParent { get; set; }
    /// <summary>ДЗО СМБ</summary>
    public Guid? uidVelnenixCompany { get; set; }
    /// <summary>Номер договора</summary>
    public string externalID { get; set; }
    /// <summary>
    /// Deleted contracts stay as rows marked IsDeleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    public string lotusDocumentID { get; set; }
    public string lotusBaseDocumentID { get; set; }
    public string lotusInnerID { get; set; }
    public string lotusDocumentTypeName { get; set; }
    /// <summary>Код БЕ (ДЗО) SAP подразделения</summary>
    public string lotusBranchCode { get; set; }
    public string lotusBranchName { get; set; }
    public string lotusServiceCode { get; set; }
    public string lotusServiceName { get; set; }
    /// <summary>Код поставщика SAP</summary>
    public string uidLotusContractor { get; set; }
    /// <summary>
    /// Holds the SAP vendor code as a string, not a Guid.
    /// </summary>
    public string lotusContractorName { get; set; }
    public DateTime? lotusCreationDate { get; set; }
    public DateTime? lotusUpdateDate { get; set; }
    public DateTime? lotusSignatureDate { get; set; }
    public DateTime? lotusDzoSignatureDate { get; set; }
    public DateTime? lotusContractorSignatureDate { get; set; }
    public DateTime? lotusStartDate { get; set; }
    public DateTime? lotusFinalDate { get; set; }
    public string lotusDurationType { get; set; }
    public bool? lotusIsClosed { get; set; }
    /// <summary>Цена без НДС</summary>
    public double? lotusPrice { get; set; }
    /// <summary>Цена с НДС</summary>
    public double? lotusPriceVAT { get; set; }
    /// <summary>Сумма НДС</summary>
    public double? lotusVATvalue { get; set; }
    /// <summary>Валюта договора</summary>
    public string ContractCurrency { get; set; }
    /// <summary>Валюта расчетов</summary>
    public string PaymentCurrency { get; set; }
    /// <summary>Сумма проводок SAP по договору</summary>
    public decimal? sapAmmount { get; set; }
  }

  /// <summary>
  /// Соответствие кода БЕ SAP и компании СМБ
  /// </summary>
  public class CRS_ref_structure_company2be
  {
    /// <summary>Код БЕ SAP</summary>
    [PrimaryKey]
    public int code { get; set; }
    /// <summary>
    /// code is an int, while DzoCode is a string elsewhere. Matching needs a conversion, and a code
    /// such as "0123" becomes 123.
    /// </summary>
    public Guid uidCompany { get; set; }
  }

  public partial class CrsContext
  {
    public ITable<CRS_SapTransaction> CRS_SapTransaction => this.GetTable<CRS_SapTransaction>();
    public ITable<CRS_SapContract> CRS_SapContract => this.GetTable<CRS_SapContract>();
    public ITable<CRS_SapVendor> CRS_SapVendor => this.GetTable<CRS_SapVendor>();
    public ITable<CRS_sap_spp> CRS_sap_spp => this.GetTable<CRS_sap_spp>();
    public ITable<CRS_v_sap_transaction> CRS_v_sap_transaction => this.GetTable<CRS_v_sap_transaction>();
    public ITable<TblSapCalculationSet> CRS_sap_calculation_set => this.GetTable<TblSapCalculationSet>();
    public ITable<TblSapCalculationSetItems> CRS_sap_calculation_set_items => this.GetTable<TblSapCalculationSetItems>();
    public ITable<CRS_doc_contract> CRS_doc_contract => this.GetTable<CRS_doc_contract>();
    public ITable<CRS_ref_structure_company2be> CRS_ref_structure_company2be => this.GetTable<CRS_ref_structure_company2be>();
  }
}
