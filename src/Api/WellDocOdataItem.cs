using System;
using Crs.Db;

namespace crs.Api
{
  /// <summary>
  ///   Строка выдачи по OData: скважина и объем работ в единице измерения
  /// </summary>
  public class WellDocOdataItem
  {
    public Guid WellId { get; set; }
    public Guid DzoId { get; set; }
    public string DzoName { get; set; }
    public Guid LocalityId { get; set; }
    public string LocalityName { get; set; }
    public string ClusterName { get; set; }
    public string WellName { get; set; }
    public Guid? WellKindId { get; set; }
    public Dn7WellTypeEnum Dn7WellType { get; set; }
    public DrillTypeEnum DrillType { get; set; }
    public DateTime? DrillBegin { get; set; }
    public DateTime? DrillEnd { get; set; }
    public string ProjectNumber { get; set; }
    public double Penetration { get; set; }
    public DateTime? ExploitationDate { get; set; }
    public DateTime? DataVvodaVOsnovnyeFondy { get; set; }

    /// <summary>
    ///   Единица измерения объема работ
    /// </summary>
    public string UnitOfMeasure { get; set; }

    /// <summary>
    ///   Сумма проводок SAP
    /// </summary>
    public double Ammount { get; set; }

    /// <summary>
    ///   Сумма проводок до даты ввода в основные фонды
    /// </summary>
    public double EnteredSumInOF { get; set; }

    /// <summary>
    ///   Сумма неподтвержденных документов
    /// </summary>
    public double UnconfirmedDocumentsAmmount { get; set; }
  }
}
