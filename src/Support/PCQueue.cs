using System;
using System.Threading;
using System.Collections.Concurrent;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Implementation of Producer - Consumer pattern for queues which helps to provide:
    /// - Writing from a non-blocking thread
    /// - Serial (thread safe) processing of queued items on one consumer thread
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class PCQueue<T> : IDisposable
    {
        private string _name;

        /// <summary>
        /// Reference to the Consuming Thread.
        /// </summary>
        private Thread _consumingThread;

        private BlockingCollection<T> _queue;

        /// <summary>Invoked on the consumer thread for each queued item.</summary>
        public Action<T> onDequeued;

        /// <summary>Invoked with consumer-loop diagnostics.</summary>
        public Action<string> onConsole;

        /// <summary>Invoked when the consumer loop or a dequeue callback fails.</summary>
        public Action<string, Exception> onException;

        /// <summary>The name is used for tracing in case there are several queue objects instantiated.</summary>
        /// <param name="name"></param>
        /// <param name="priority"></param>
        /// <param name="max"></param>
        public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100)
        {
            _name = name;
            // The bound is max. Enqueue blocks while it is full, and TryEnqueue returns false.
            _queue = new BlockingCollection<T>(max);
            _consumingThread = new Thread(Consume) { IsBackground = true, Priority = priority };
            _consumingThread.Start();
        }

        /// <summary>Stop processing new queue elements. Should be called when program is terminating.</summary>
        public void Stop()
        {
            try
            {
                if (_queue.IsAddingCompleted)
                    return;

                // After CompleteAdding, the consumer drains the remaining items and then exits.
                // Further adds throw InvalidOperationException, which is swallowed.
                _queue.CompleteAdding();

                // Prevent self-join deadlock if Stop() is called from the consumer thread (e.g., from onDequeued)
                if (Thread.CurrentThread != _consumingThread)
                {
                    // The wait is limited to one second, so items still being processed may
                    // outlive Stop.
                    _consumingThread?.Join(1000);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Clear queue data.</summary>
        public void Clear()
        {
            try
            {
                T discarded;
                // With a zero timeout, TryTake drains without blocking and stops when the queue is
                // empty.
                while (_queue.TryTake(out discarded, 0))
                {
                }
            }
            catch (Exception e) { if (onException != null) onException($"PCQueue [{_name}] - Clear failed!", e); }
        }

        /// <summary>Add an item to the queue.</summary>
        public void Enqueue(T item)
        {
            try
            {
                if (onConsole != null) onConsole($"PCQueue [{_name}] - Enqueued: {item}");
                _queue.Add(item);
            }
            catch (InvalidOperationException)
            {
                // Queue completed (stop signal received)
            }
            catch (Exception e) { if (onException != null) onException($"PCQueue [{_name}] - Enqueue failed!", e); }
        }

        /// <summary>Try to add an item to the queue without blocking.</summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                if (!_queue.TryAdd(item, 0))
                    return false;

                if (onConsole != null) onConsole($"PCQueue [{_name}] - Enqueued: {item}");
                return true;
            }
            catch (InvalidOperationException)
            {
                // Queue completed (stop signal received)
                return false;
            }
            catch (Exception e) {
                if (onException != null) onException($"PCQueue [{_name}] - TryEnqueue failed!", e);
                return false;
            }
        }

        /// <summary>
        /// Consuming (processing) job is executed in a separate (non-main) thread;
        /// each item is passed to onDequeued on that thread.
        /// </summary>
        private void Consume()
        {
            if (onConsole != null) onConsole($"PCQueue [{_name}] - Consuming thread started.");

            try
            {
                foreach (var item in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        // Items are handled one at a time in FIFO order. A failing item is
                        // reported and processing continues.
                        if (onDequeued != null) onDequeued(item);
                    }
                    catch (Exception e) { if (onException != null) onException($"PCQueue [{_name}] - Dequeued item process failed", e); }
                }
            }
            catch (ObjectDisposedException)
            {
                // Expected on shutdown or cancellation while enumerating
            }
            catch (Exception e)
            {
                if (onException != null) onException($"PCQueue [{_name}] - Consume thread exception", e);
            }

            if (onConsole != null) onConsole($"PCQueue [{_name}] - Consuming thread stopped.");
        }

        /// <summary>Stops the queue and releases its resources.</summary>
        public void Dispose()
        {
            try
            {
                Stop();
                // The queue can be disposed while the consumer is still running if the join timed
                // out. That case surfaces as ObjectDisposedException in Consume.
                _queue.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
