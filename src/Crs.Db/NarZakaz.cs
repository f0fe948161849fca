using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Наряд-заказ (просьбник): загруженный файл Excel
  /// </summary>
  [Table("CRS_nar_zakaz", IsColumnAttributeRequired = false)]
  public class TblNarZakaz : ITblBase
  {
    /// <summary>
    /// No identity or sequence is mapped, so an insert writes whatever dbid holds, which is
    /// Guid.Empty if it was left unset.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Имя файла
    /// </summary>
    public string fileName { get; set; }
    /// <summary>
    /// Содержимое файла
    /// </summary>
    public byte[] fileBytes { get; set; }
    /// <summary>
    /// MD5 содержимого файла (шестнадцатеричной строкой): по нему файл не загружается дважды
    /// </summary>
    public string hashValue { get; set; }
    /// <summary>
    /// timeCreation and timeEditing are non-nullable, so an unset value is saved as
    /// DateTime.MinValue.
    /// </summary>
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    /// <summary>
    /// Скважины (листы) наряд-заказа
    /// </summary>
    [NotColumn]
    public TblNarZakazWell[] Wells { get; set; }
  }

  /// <summary>
  /// Скважина наряд-заказа (лист книги)
  /// </summary>
  [Table("CRS_nar_zakaz_well", IsColumnAttributeRequired = false)]
  public class TblNarZakazWell : ITblBase
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// TblNarZakaz.dbid of the uploaded file. One file holds several wells, one per sheet.
    /// </summary>
    public Guid uidNarZakaz { get; set; }
    /// <summary>
    /// Название листа
    /// </summary>
    public string sheetName { get; set; }
    /// <summary>
    /// Затраты на ВМР (ячейка E7)
    /// </summary>
    public double? sheetVmrCost { get; set; }
    /// <summary>
    /// Затраты на бурение (ячейка E9)
    /// </summary>
    public double? sheetDrillingCost { get; set; }
    /// <summary>
    /// Затраты на освоение (ячейка E11)
    /// </summary>
    public double? sheetExplorationCost { get; set; }
    /// <summary>
    /// Затраты на материалы (ячейка E13)
    /// </summary>
    public double? sheetMaterialCost { get; set; }
    /// <summary>
    /// Затраты за вышку, всего (ячейка E5)
    /// </summary>
    public double? sheetTotalCost { get; set; }
    /// <summary>
    /// Отход: от, м (титульный лист)
    /// </summary>
    public double? sheetMinOffset { get; set; }
    /// <summary>
    /// Отход: до, м (титульный лист)
    /// </summary>
    public double? sheetMaxOffset { get; set; }
    /// <summary>
    /// Тип скважины (ГС, ННС)
    /// </summary>
    public string sheetWellType { get; set; }
    /// <summary>
    /// Геологическая цель
    /// </summary>
    public string sheetGeoTarget { get; set; }
    /// <summary>
    /// Пилотный ствол
    /// </summary>
    public string sheetPilot { get; set; }
    /// <summary>
    /// Количество стадий ГРП
    /// </summary>
    public string sheetGrpCount { get; set; }
    /// <summary>
    /// Количество колонн
    /// </summary>
    public string sheetCasingCount { get; set; }
    /// <summary>
    /// Примечание
    /// </summary>
    public string sheetRemark { get; set; }
    /// <summary>
    /// Число несовпадений затрат, найденных при разборе листа (0 - лист разобран без замечаний)
    /// </summary>
    public int parseStatus { get; set; }
    /// <summary>
    /// Описание несовпадений затрат
    /// </summary>
    public string parseMessage { get; set; }
    /// <summary>
    /// Stages, Positions and PositionsInStages below are not columns. Saving the well row does not
    /// save them; each is stored in its own table keyed by uidNarZakazWell.
    /// </summary>
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }

    /// <summary>
    /// Этапы (колонны) скважины
    /// </summary>
    [NotColumn]
    public TblNarZakazStage[] Stages { get; set; }

    /// <summary>
    /// Позиции (услуги) скважины
    /// </summary>
    [NotColumn]
    public TblNarZakazPosition[] Positions { get; set; }

    /// <summary>
    /// Объемы позиций по этапам
    /// </summary>
    [NotColumn]
    public TblNarZakazPosition2Stage[] PositionsInStages { get; set; }
  }

  /// <summary>
  /// Этап (колонна) скважины наряд-заказа
  /// </summary>
  [Table("CRS_nar_zakaz_stage", IsColumnAttributeRequired = false)]
  public class TblNarZakazStage : ITblBase
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// TblNarZakazWell.dbid. There is no ordering column, so stages come back in whatever order the
    /// query sets.
    /// </summary>
    public Guid uidNarZakazWell { get; set; }
    /// <summary>
    /// Название этапа в заголовке листа
    /// </summary>
    public string stageName { get; set; }
    /// <summary>
    /// Вид этапа (Integration.Velnenix.ref_stage_kind), если название этапа известно
    /// </summary>
    public Guid? uidStageKind { get; set; }
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  /// <summary>
  /// Позиция (услуга) скважины наряд-заказа
  /// </summary>
  [Table("CRS_nar_zakaz_position", IsColumnAttributeRequired = false)]
  public class TblNarZakazPosition : ITblBase
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// TblNarZakazWell.dbid. servicePrice is non-nullable, so a missing price is stored as 0 and
    /// adds 0 to CRS_iv_nz_well.Ammount.
    /// </summary>
    public Guid uidNarZakazWell { get; set; }
    /// <summary>
    /// Комплекс работ
    /// </summary>
    public string complexName { get; set; }
    /// <summary>
    /// Услуга
    /// </summary>
    public string serviceName { get; set; }
    /// <summary>
    /// Описание работ/услуг
    /// </summary>
    public string serviceDescription { get; set; }
    /// <summary>
    /// Подрядчик
    /// </summary>
    public string serviceContractor { get; set; }
    /// <summary>
    /// Единица измерения
    /// </summary>
    public string serviceUom { get; set; }
    /// <summary>
    /// Позиция (строка) расценки
    /// </summary>
    public string servicePosition { get; set; }
    /// <summary>
    /// Цена за единицу
    /// </summary>
    public double servicePrice { get; set; }
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  /// <summary>
  /// Объем позиции наряд-заказа на этапе
  /// </summary>
  [Table("CRS_nar_zakaz_position2stage", IsColumnAttributeRequired = false)]
  public class TblNarZakazPosition2Stage : ITblBase
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// The well id is repeated next to the stage and the position. Both must belong to this same
    /// well, or per-well sums mix rows from different sheets.
    /// </summary>
    public Guid uidNarZakazWell { get; set; }
    public Guid uidNarZakazStage { get; set; }
    public Guid uidNarZakazPosition { get; set; }
    /// <summary>
    /// Объем (количество единиц)
    /// </summary>
    public double positionValue { get; set; }
    public string creatorName { get; set; }
    public string editorName { get; set; }
    public DateTime timeCreation { get; set; }
    public DateTime timeEditing { get; set; }
  }

  /// <summary>
  /// Привязка наряд-заказа к объекту (у объекта не более одного наряд-заказа)
  /// </summary>
  [Table("CRS_nar_zakaz2object", IsColumnAttributeRequired = false)]
  public class TblNarZakaz2Object
  {
    /// <summary>
    /// Not an ITblBase, so no creator, editor or time columns are kept for links. uidObject should
    /// appear in at most one row.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// Объект (скважина)
    /// </summary>
    public Guid uidObject { get; set; }
    public Guid uidNarZakaz { get; set; }
  }

  /// <summary>
  /// План-факт выполнения позиции наряд-заказа на этапе по дням
  /// </summary>
  public class CRS_nar_zakaz_position_day
  {
    /// <summary>
    /// With no Table attribute, linq2db maps this class to a table named exactly
    /// CRS_nar_zakaz_position_day. Renaming the class changes the table it reads.
    /// </summary>
    [PrimaryKey]
    public Guid dbid { get; set; }
    /// <summary>
    /// TblNarZakazPosition2Stage.dbid. A null positionValue stays distinct from a reported volume
    /// of 0.
    /// </summary>
    public Guid uidNarZakazPosition2Stage { get; set; }
    /// <summary>
    /// Сутки
    /// </summary>
    public DateTime day { get; set; }
    /// <summary>
    /// Выполненный объем
    /// </summary>
    public double? positionValue { get; set; }
  }

  /// <summary>
  /// Затраты скважины наряд-заказа по комплексам работ (представление)
  /// </summary>
  public class CRS_iv_nz_well
  {
    /// <summary>
    /// No key and no Table attribute: the class name is the view name, and linq2db cannot update or
    /// delete it by entity. Example: one complex with positions of 3 × 1500 and 2 × 250 gives an
    /// Ammount of 5000.
    /// </summary>
    public Guid uidNarZakazWell { get; set; }
    public string complexName { get; set; }
    /// <summary>
    /// Сумма объемов позиций комплекса, умноженных на их цены
    /// </summary>
    public double? Ammount { get; set; }
  }

  public partial class CrsContext
  {
    /// <summary>
    /// GetTable only builds a query root, so nothing is loaded until a query over it runs.
    /// </summary>
    public ITable<TblNarZakaz> CRS_nar_zakaz => this.GetTable<TblNarZakaz>();
    public ITable<TblNarZakazWell> CRS_nar_zakaz_well => this.GetTable<TblNarZakazWell>();
    public ITable<TblNarZakazStage> CRS_nar_zakaz_stage => this.GetTable<TblNarZakazStage>();
    public ITable<TblNarZakazPosition> CRS_nar_zakaz_position => this.GetTable<TblNarZakazPosition>();
    public ITable<TblNarZakazPosition2Stage> CRS_nar_zakaz_position2stage => this.GetTable<TblNarZakazPosition2Stage>();
    public ITable<TblNarZakaz2Object> CRS_nar_zakaz2object => this.GetTable<TblNarZakaz2Object>();
    public ITable<CRS_nar_zakaz_position_day> CRS_nar_zakaz_position_day => this.GetTable<CRS_nar_zakaz_position_day>();
    public ITable<CRS_iv_nz_well> CRS_iv_nz_well => this.GetTable<CRS_iv_nz_well>();
  }
}

namespace Crs.Db.Integration.Velnenix
{
  /// <summary>
  /// Виды этапов (колонн) скважины (TblNarZakazStage.uidStageKind)
  /// </summary>
  public static class ref_stage_kind
  {
    /// <summary>
    /// Направление
    /// </summary>
    public static readonly Guid StageNapravlenie = new Guid("274194D1-3B62-4D59-B13A-D779E4FD02C2");
    /// <summary>
    /// Техническая колонна
    /// </summary>
    public static readonly Guid Stage1CasingString = new Guid("E26B7830-46A7-4EB9-8706-3AED91C9C8E8");
    /// <summary>
    /// Кондуктор
    /// </summary>
    public static readonly Guid StageConductor = new Guid("CAAC955D-B419-4216-B3FE-4D1E99D5D50F");
    /// <summary>
    /// Пилотный ствол
    /// </summary>
    public static readonly Guid StagePilot = new Guid("F42D360A-66AE-4D01-BF48-5E21AC353AED");
    /// <summary>
    /// Хвостовик
    /// </summary>
    public static readonly Guid StageHvostovik = new Guid("D53CA399-3A54-4BB5-A76A-6320F08A16C3");
    /// <summary>
    /// Эксплуатационная колонна
    /// </summary>
    public static readonly Guid StageExploatation = new Guid("D847DF89-9869-4F60-8B49-71AECE7FA302");
  }
}
