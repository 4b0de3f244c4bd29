using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A producer-consumer queue: one worker thread hands the items to onDequeued, in order,
    /// pausing a fixed delay after each one.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly BlockingCollection<T> items = new BlockingCollection<T>();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object gate = new object();
        private readonly string name;
        private readonly int delay;
        private bool disposed;

        /// <summary>
        /// Starts the worker: a background thread named pName with priority pPriority,
        /// which pauses pDelay milliseconds after every item.
        /// </summary>
        public PCQueue(string pName, ThreadPriority pPriority, int pDelay)
        {
            name = pName;
            delay = pDelay;

            Thread worker = new Thread(work) { Name = pName, Priority = pPriority, IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// Adds an item at the end of the queue; false once the queue is disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (gate)
            {
                if (disposed)
                {
                    return false;
                }

                return items.TryAdd(item);
            }
        }

        /// <summary>
        /// Stops the worker; items still queued are dropped.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke($"{GetType()}: Dispose: {name}");

            lock (gate)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;
            }

            stop.Cancel();
        }

        private void work()
        {
            try
            {
                foreach (T item in items.GetConsumingEnumerable(stop.Token))
                {
                    try
                    {
                        onDequeued?.Invoke(item);
                    }
                    catch (Exception ex)
                    {
                        onException?.Invoke($"{GetType()}: {name}: onDequeued: ", ex);
                    }

                    if (delay > 0)
                    {
                        stop.Token.WaitHandle.WaitOne(delay);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }

            onConsole?.Invoke($"{GetType()}: {name}: worker stopped");
        }
    }
}
