/*
 * A producer-consumer queue: one worker thread hands the queued items to onDequeued in order. An
 * exception thrown there goes to onException and the next item still runs. TryEnqueue refuses
 * items once capacity items wait or the queue was stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class PCQueue<T> : IDisposable
  {
    public Action<T> onDequeued;
    public Action<string, Exception> onException;

    private readonly Queue<T> items = new Queue<T>();
    private readonly int capacity;
    private readonly string name;
    private bool stopped;

    public PCQueue(string name, ThreadPriority priority, int capacity)
    {
      this.name = name;
      this.capacity = capacity;
      new Thread(work) { Name = name, Priority = priority, IsBackground = true }.Start();
    }

    public bool TryEnqueue(T item)
    {
      lock (items)
      {
        if (stopped || items.Count >= capacity)
          return false;
        items.Enqueue(item);
        Monitor.Pulse(items);
        return true;
      }
    }

    /// <summary>
    /// Refuses further items; with drain the waiting ones still run, without it they are dropped.
    /// </summary>
    public void Stop(bool drain)
    {
      lock (items)
      {
        stopped = true;
        if (!drain)
          items.Clear();
        Monitor.Pulse(items);
      }
    }

    public void Dispose()
    {
      Stop(false);
    }

    private void work()
    {
      while (true)
      {
        T item;
        lock (items)
        {
          while (items.Count == 0 && !stopped)
            Monitor.Wait(items);
          if (items.Count == 0)
            return;
          item = items.Dequeue();
        }
        try
        {
          onDequeued?.Invoke(item);
        }
        catch (Exception err)
        {
          onException?.Invoke(name, err);
        }
      }
    }
  }
}
