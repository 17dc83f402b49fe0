/*
 * Runs one background thread that takes items from a bounded blocking queue and passes each to
 * onDequeued in order, so producers on any thread hand work to a single consumer. Stop ends
 * intake, and the thread then finishes the items already queued and exits. Handler exceptions are
 * reported and the loop continues.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private string _Name;
        /// <summary>
        /// Captured on the constructing thread and assigned again on the worker before it drains.
        /// </summary>
        private readonly object _Ambient = SOLNOTECPolling.ambient;
        private Thread _Worker;
        private BlockingCollection<T> _Queue;

        /// <summary>
        /// max bounds the queue. The worker starts immediately, so any item taken while onDequeued
        /// is still null is discarded.
        /// </summary>
        public PCQueue(string name, ThreadPriority priority = ThreadPriority.Normal, int max = 100)
        {
            _Name = name;
            _Queue = new BlockingCollection<T>(max);
            _Worker = new Thread(drainLoop) { IsBackground = true, Priority = priority };
            _Worker.Start();
        }

        /// <summary>
        /// Further adds fail while queued items still drain. The join waits up to one second and is
        /// skipped on the worker thread, which cannot wait for itself.
        /// </summary>
        public void Stop(bool join = true)
        {
            try
            {
                if (!_Queue.IsAddingCompleted)
                    _Queue.CompleteAdding();
                if (join && Thread.CurrentThread != _Worker)
                    _Worker?.Join(1000);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Non-blocking take that competes with the worker for the same items.
        /// </summary>
        public bool TryTake(out T item)
        {
            item = default(T);
            try { return _Queue.TryTake(out item, 0); }
            catch (Exception) { return false; }
        }

        public void Clear()
        {
            try
            {
                T ignored;
                while (_Queue.TryTake(out ignored, 0))
                { }
            }
            catch (Exception ex)
            {
                onException?.Invoke("PCQ " + _Name + " :: Clear() - Caught an exception - ", ex);
            }
        }

        /// <summary>
        /// Blocks while the queue is full. After Stop the add throws InvalidOperationException,
        /// which is swallowed, so the item is silently dropped.
        /// </summary>
        public void Enqueue(T item)
        {
            try
            {
                onConsole?.Invoke(String.Format("SOLNOTEC.Support.PCQueue.Enqueue() - {0} - {1}", _Name, item));
                _Queue.Add(item);
            }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                onException?.Invoke("PCQ " + _Name + " :: Enqueue() - Caught an exception - ", ex);
            }
        }

        /// <summary>
        /// Returns false without waiting when the queue is full or after Stop.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                if (!_Queue.TryAdd(item, 0))
                    return false;
                onConsole?.Invoke(String.Format("SOLNOTEC.Support.PCQueue.TryEnqueue() - {0} - {1}", _Name, item));
                return true;
            }
            catch (InvalidOperationException) { return false; }
            catch (Exception ex)
            {
                onException?.Invoke("PCQ " + _Name + " :: Enqueue() - Caught an exception - ", ex);
                return false;
            }
        }

        /// <summary>
        /// Ends when adding is completed and the queue is empty, or when the queue is disposed.
        /// </summary>
        private void drainLoop()
        {
            onConsole?.Invoke("SOLNOTEC.Support.PCQueue.drainLoop() - " + _Name + " drainLoop anchor aquired");
            SOLNOTECPolling.ambient = _Ambient;
            try
            {
                foreach (T item in _Queue.GetConsumingEnumerable())
                {
                    try { onDequeued?.Invoke(item); }
                    catch (Exception ex)
                    {
                        onException?.Invoke("PCQ " + _Name + " :: drainLoop() - dispatch threw - ", ex);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                onException?.Invoke("PCQ " + _Name + " :: drainLoop() - Caught an exception - ", ex);
            }
            onConsole?.Invoke("SOLNOTEC.Support.PCQueue.drainLoop() - " + _Name + " drainLoop drop anchor");
        }

        public void Dispose()
        {
            try
            {
                Stop(true);
                _Queue.Dispose();
            }
            catch (Exception) { }
        }
    }
}
