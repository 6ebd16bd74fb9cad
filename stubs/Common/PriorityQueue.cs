// Replaces the cluster's PELDEBEX.Utils.Collection PriorityQueue: highest priority first, FIFO within
// one priority (unlike .NET 6's min-first System.Collections.Generic.PriorityQueue). Not thread-safe.
using System.Collections.Generic;
using System.Linq;

namespace PELDEBEX.Utils.Collection
{
    public class PriorityQueue<TElement, TPriority>
    {
        private readonly SortedDictionary<TPriority, Queue<TElement>> queues = new SortedDictionary<TPriority, Queue<TElement>>(
            Comparer<TPriority>.Create((a, b) => Comparer<TPriority>.Default.Compare(b, a)));

        public int Count { get; private set; }

        public void Enqueue(TElement element, TPriority priority)
        {
            if (!queues.TryGetValue(priority, out var queue))
            {
                queues.Add(priority, queue = new Queue<TElement>());
            }
            queue.Enqueue(element);
            Count++;
        }

        /// <summary>Removes the oldest element of the highest priority and returns it with its priority.</summary>
        public TElement Dequeue(out TPriority priority)
        {
            var first = queues.First();
            priority = first.Key;
            var element = first.Value.Dequeue();
            if (first.Value.Count == 0)
            {
                queues.Remove(first.Key);
            }
            Count--;
            return element;
        }
    }
}
