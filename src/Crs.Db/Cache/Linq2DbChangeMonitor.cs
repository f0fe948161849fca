/*
 * Cache change monitors for System.Runtime.Caching that poll the database on a timer and report a
 * change once a table holds a modification time later than the monitor's creation. The base class
 * opens a new DataConnection on each tick and asks the subclass through CheckForChange. One
 * subclass reads log entries for the mapped table name, the other the timeEditing column of the
 * table itself.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Caching;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.Mapping;
using Timer = System.Timers.Timer;

namespace Crs.Db.Cache
{
  internal abstract class Linq2DbChangeMonitor : ChangeMonitor
  {
    private readonly Func<DataConnection> _createDataConnectionFn;
    private readonly Timer _timer;
    private readonly string _uniqueId = Guid.NewGuid().ToString();

    /// <summary>
    /// timerSpan is in milliseconds, one minute by default. ChangeMonitor requires
    /// InitializationComplete at the end of the constructor; the timer is already running by then.
    /// </summary>
    internal Linq2DbChangeMonitor(Func<DataConnection> createDataConnectionFn, double timerSpan = 60*1000)
    {
      _createDataConnectionFn = createDataConnectionFn;
      _timer = new Timer(timerSpan) {AutoReset = true, Enabled = false};
      _timer.Elapsed += _timer_Elapsed;
      _timer.Start();
      InitializationComplete();
    }

    public override string UniqueId => _uniqueId;

    /// <summary>
    /// Runs on a thread-pool thread each tick; each check gets its own connection, disposed
    /// afterwards.
    /// </summary>
    private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
      using (var ctx = _createDataConnectionFn())
      {
        if (CheckForChange(ctx))
        {
          OnChanged(null);
        }
      }
    }

    protected abstract bool CheckForChange(DataConnection ctx);

    protected override void Dispose(bool disposing)
    {
      _timer.Stop();
      _timer.Dispose();
    }
  }

  internal class LogDataChangeMonitor<T> : Linq2DbChangeMonitor
    where T : class
  {
    private readonly string _tableId;
    /// <summary>
    /// Set at construction, so only modifications after the monitor was created count. Once a newer
    /// time appears, later ticks keep finding it, and ChangeMonitor acts on OnChanged only once.
    /// </summary>
    private readonly DateTime _lastChanged = DateTime.Now;

    public LogDataChangeMonitor(Func<DataConnection> createDataConnectionFn, double timerSpan = 60*1000)
      : base(createDataConnectionFn, timerSpan)
    {
      // Table name from linq2db's default mapping of T, matched against the log's table column.
      var entityDescriptor = MappingSchema.Default.GetEntityDescriptor(typeof(T));
      _tableId = entityDescriptor.TableName;
    }

    protected override bool CheckForChange(DataConnection ctx)
    {
      var max = ctx.GetTable<DB_log_data>()
        .Where(f => f.table == _tableId)
        .Max(f => f.timeModification);

      return max > _lastChanged;
    }
  }

  internal class TblVelnenixBaseChangeMonitor<T> : Linq2DbChangeMonitor
    where T : class, ITblBase
  {
    private readonly DateTime _lastChanged = DateTime.Now;

    public TblVelnenixBaseChangeMonitor(Func<DataConnection> createDataConnectionFn, double timerSpan = 60*1000)
      : base(createDataConnectionFn, timerSpan)
    {
    }

    protected override bool CheckForChange(DataConnection ctx)
    {
      //скомпилированное выражение типа ITable.Max(f => f.timeEditing) 
      var fParam = Expression.Parameter(typeof(T), "f");
      // Reads timeEditing through the ITblBase getter, giving f => f.timeEditing that linq2db
      // turns into a MAX query; the expression is rebuilt on every tick.
      var fPropertyExpr = Expression.Property(fParam, typeof(ITblBase).GetMethod("get_" + nameof(ITblBase.timeEditing), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[0], null));
      var maxExpr = LambdaExpression.Lambda<Func<T, DateTime>>(fPropertyExpr, fParam);
      var table = ctx.GetTable<T>();
      var max = table.Max(maxExpr);

      return max > _lastChanged;
    }
  }
}
