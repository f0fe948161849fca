using System;
using System.Linq;
using System.Security.Principal;
using LinqToDB;
using LinqToDB.Mapping;

namespace Crs.Db
{
  /// <summary>
  /// Запись с идентификатором dbid
  /// </summary>
  public interface IDbid
  {
    Guid dbid { get; set; }
  }

  /// <summary>
  /// Запись с идентификатором и сведениями о создании и изменении
  /// </summary>
  public interface ITblBase : IDbid
  {
    string creatorName { get; set; }
    string editorName { get; set; }
    DateTime timeCreation { get; set; }
    DateTime timeEditing { get; set; }
  }

  public static class TblBaseHelper
  {
    /// <summary>
    /// Заполняет идентификатор и сведения о создании новой записи
    /// </summary>
    public static void InitNew(ITblBase item, DateTime now, IIdentity identity)
    {
      // Only an empty dbid gets a new Guid, so an id set by the caller is kept and a repeated call
      // does not change the key.
      if (item.dbid == Guid.Empty)
      {
        item.dbid = Guid.NewGuid();
      }
      // A null identity leaves both names null. Creator and editor start equal, and so do the two
      // times below.
      item.creatorName = item.editorName = identity?.Name;
      item.timeCreation = item.timeEditing = now;
    }
  }

  /// <summary>
  /// Журнал изменений данных: последнее изменение записи таблицы
  /// </summary>
  public class DB_log_data
  {
    /// <summary>
    /// The key is table plus dbid, so each record has at most one log row.
    /// </summary>
    [PrimaryKey(0)]
    public string table { get; set; }
    [PrimaryKey(1)]
    public Guid dbid { get; set; }
    public DateTime? timeModification { get; set; }
  }

  /// <summary>
  /// Замена идентификатора записи (при объединении записей справочника): srcDbid → dstDbid в таблице dstTable
  /// </summary>
  public class DB_map
  {
    /// <summary>
    /// A source id maps to at most one destination id per table.
    /// </summary>
    [PrimaryKey(0)]
    public Guid srcDbid { get; set; }
    [PrimaryKey(1)]
    public string dstTable { get; set; }
    public Guid dstDbid { get; set; }
  }

  /// <summary>
  /// Запись таблицы вместе с её записью журнала изменений
  /// </summary>
  public class LogDataAndTable<T>
  {
    public T Table { get; set; }
    public DB_log_data LogData { get; set; }
  }

  public static class LogDataExtensions
  {
    public static IQueryable<LogDataAndTable<T>> WithLogData<T>(this ITable<T> table)
      where T : class, IDbid
    {
      // Log rows are matched by the mapped table name of T, not by the CLR type name.
      var tableName = table.DataContext.MappingSchema.GetEntityDescriptor(typeof(T)).TableName;
      // This is a left join: rows with no log entry are kept, and their LogData is null.
      return from t in table
             from l in table.DataContext.GetTable<DB_log_data>()
               .Where(l => l.table == tableName && l.dbid == t.dbid)
               .DefaultIfEmpty()
             select new LogDataAndTable<T> { Table = t, LogData = l };
    }
  }
}
