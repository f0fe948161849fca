using System;

namespace crs.Api
{
  /// <summary>
  ///   Справка о начислениях: сумма неподтвержденных документов SAP по скважине, договору и категории затрат
  /// </summary>
  public class SpravkaONachslenii
  {
    /// <summary>
    ///   Балансовая единица SAP
    /// </summary>
    public string SapDzoCode { get; set; }

    public Guid? UidSet { get; set; }
    public string SetName { get; set; }
    public Guid? UidSubSet { get; set; }
    public string SubSetName { get; set; }
    public string ContractId { get; set; }
    public string ContractorName { get; set; }

    /// <summary>
    ///   Дата начисления
    /// </summary>
    public DateTime? SapravkaDateTime { get; set; }

    /// <summary>
    ///   Сумма, руб.
    /// </summary>
    public double Ammount { get; set; }

    public Guid? WellId { get; set; }
    public string DzoName { get; set; }
    public string LocalityName { get; set; }
    public string ClusterName { get; set; }
    public string WellName { get; set; }
  }
}
