using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Crs.Db.Integration.Models
{
  /// <summary>
  /// Пул потоков с очередью задач: задачи выполняются по очереди заданным числом фоновых потоков
  /// </summary>
  public sealed class ThreadQueuePool : IDisposable
  {
    private readonly BlockingCollection<Action<object>> _queue = new BlockingCollection<Action<object>>();
    private readonly Thread[] _threads;

    public ThreadQueuePool(int threadCount = 1, object state = null)
    {
      // A count of zero or less still starts one thread.
      _threads = new Thread[Math.Max(1, threadCount)];
      for (var i = 0; i < _threads.Length; i++)
      {
        // Every thread passes the same state object to its tasks. With more than one thread, tasks
        // may use it at the same time.
        _threads[i] = new Thread(() =>
        {
          // The loop blocks while the queue is empty. It ends only after CompleteAdding, once the
          // remaining tasks are taken.
          foreach (var task in _queue.GetConsumingEnumerable())
          {
            // An exception from a task is not caught here. On a .NET thread an unhandled exception
            // ends the process.
            task(state);
          }
        }) { IsBackground = true };
        // Background threads do not keep the process alive if Dispose is never called.
        _threads[i].Start();
      }
    }

    /// <summary>
    /// Ставит задачу в очередь
    /// </summary>
    public void QueueTask(Action<object> task)
    {
      // Adding after Dispose has started throws.
      _queue.Add(task);
    }

    /// <summary>
    /// Дожидается выполнения поставленных задач и останавливает потоки
    /// </summary>
    public void Dispose()
    {
      // Order matters: stop adding, let threads drain the queue, join them, then dispose the
      // collection they read.
      _queue.CompleteAdding();
      foreach (var thread in _threads)
      {
        thread.Join();
      }
      _queue.Dispose();
    }
  }
}
