/*
 * LinqToDB mapping of a report-request queue row keyed by dbid: the requested period, the object
 * filter and arguments, creation timing, the produced bytes with their extension or an error
 * message, plus the day/month/year grouping period.
 */
using System;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Очередь заявок на построение отчетов
  /// </summary>
  public class CRS_report
  {
    [PrimaryKey]
    public Guid dbid { get; set; }
    public Guid uidReport { get; set; }
    public string name { get; set; }
    public DateTime dateFrom { get; set; }
    public DateTime inclusiveDateTo { get; set; }
    public Guid? objectsType { get; set; }
    public string objects { get; set; }
    public string reportArgs { get; set; }
    public string creatorName { get; set; }
    public DateTime? timeCreationBegin { get; set; }
    public DateTime? timeCreationEnd { get; set; }
    public DateTime? timeEditing { get; set; }
    public byte[] reportBytes { get; set; }
    public string reportExtension { get; set; }
    public string errorMessage { get; set; }
  }

  /// <summary>
  /// Период группировки статистики скважин
  /// </summary>
  public enum GroupPeriodEnum
  {
    /// <summary>
    /// Explicit values 0–2 fix the stored codes, so reordering members keeps their numbers.
    /// </summary>
    Day = 0,
    Month = 1,
    Year = 2,
  }
}
