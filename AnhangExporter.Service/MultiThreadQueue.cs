/*
 * Adds Get, which dequeues the next item or returns default(T) when the queue is empty.
 */
using AnhangExporter.Core.ErrorHandling;
using System.Collections.Concurrent;

namespace AnhangExporter.Service
{
    public class MultiThreadQueue<T> : ConcurrentQueue<T>
    {
        public virtual T Get() {
            if (TryDequeue(out var item))
                return item;
            return default;
        }
    }
}
