using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Producer-consumer queue: one worker thread hands each item, in order, to onDequeued. An
    /// exception from onDequeued goes to onException and the queue goes on.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        public Action<T> onDequeued { get; set; }
        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        private readonly Queue<T> mQueue = new Queue<T>();
        private readonly string mName;
        private readonly int mCapacity;
        private bool mDisposed;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            mName = name;
            mCapacity = capacity;
            new Thread(run) { Name = name, Priority = priority, IsBackground = true }.Start();
        }
        /// <summary>False when the queue is full or disposed.</summary>
        public bool TryEnqueue(T item)
        {
            lock (mQueue)
            {
                if (mDisposed || mQueue.Count >= mCapacity)
                    return false;
                mQueue.Enqueue(item);
                Monitor.Pulse(mQueue);
                return true;
            }
        }
        public void Clear()
        {
            lock (mQueue)
                mQueue.Clear();
        }
        /// <summary>Stops the worker after the item it is handing on, without waiting for it.</summary>
        public void Dispose()
        {
            onConsole?.Invoke("PCQueue.Dispose: " + mName);
            lock (mQueue)
            {
                mDisposed = true;
                mQueue.Clear();
                Monitor.Pulse(mQueue);
            }
        }
        private void run()
        {
            while (true)
            {
                T lhItem;
                lock (mQueue)
                {
                    while (!mDisposed && mQueue.Count == 0)
                        Monitor.Wait(mQueue);
                    if (mDisposed)
                        return;
                    lhItem = mQueue.Dequeue();
                }
                try
                {
                    onDequeued?.Invoke(lhItem);
                }
                catch (Exception exception)
                {
                    onException?.Invoke("PCQueue.run: " + mName, exception);
                }
            }
        }
    }
}
