using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Bounded producer/consumer queue: items are handed to onDequeued, in order, on the queue's
    /// own thread.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string, Exception> onException;

        private readonly string name;
        private readonly BlockingCollection<T> items;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.name = name;
            this.items = new BlockingCollection<T>(capacity);
            new Thread(Run) { Name = name, Priority = priority, IsBackground = true }.Start();
        }

        /// <summary>
        /// False when the queue is full or disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try { return items.TryAdd(item); }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Stops the thread after the item it is handling; items still queued are dropped. The
        /// thread is not joined, so a handler may dispose its own queue.
        /// </summary>
        public void Dispose()
        {
            items.CompleteAdding();
            stop.Cancel();
        }

        private void Run()
        {
            try
            {
                foreach (T item in items.GetConsumingEnumerable(stop.Token))
                {
                    try { onDequeued?.Invoke(item); }
                    catch (Exception ex) { onException?.Invoke(name, ex); }
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
