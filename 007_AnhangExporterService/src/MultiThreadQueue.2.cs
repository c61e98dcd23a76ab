using System.Collections.Concurrent;

namespace AnhangExporter.Service
{
    public class MultiThreadQueue<T> : ConcurrentQueue<T>
    {
        public virtual T Get()
        {
            if(TryDequeue(out T result))
            {
                return result;
            }
            else
            {
                return default(T);
            }
        }
    }
}
