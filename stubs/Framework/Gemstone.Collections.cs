// Stand-in for the Gemstone collections library (namespaces Gemstone.Collections and
// Gemstone.Collections.CollectionExtensions). Not the library's own code.
namespace Gemstone.Collections
{
    /// <summary>
    /// Keeps the last items added, up to a fixed count; enumerates oldest to newest.
    /// </summary>
    public class RollingWindow<T>(int windowSize) : IEnumerable<T>
    {
        private readonly Queue<T> m_items = new(windowSize);

        public int Count => m_items.Count;

        public void Add(T item)
        {
            if (m_items.Count == windowSize)
                m_items.Dequeue();

            m_items.Enqueue(item);
        }

        public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Gemstone.Collections.CollectionExtensions
{
    /// <summary>
    /// Extensions of collections.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Returns the median: the middle item of the sorted items, or the two middle items when their count is even.
        /// </summary>
        public static IEnumerable<T> Median<T>(this IEnumerable<T> source)
        {
            T[] sorted = source.Order().ToArray();

            if (sorted.Length == 0)
                return [];

            return sorted.Length % 2 == 1 ? [sorted[sorted.Length / 2]] : [sorted[sorted.Length / 2 - 1], sorted[sorted.Length / 2]];
        }

        /// <summary>
        /// Sets <paramref name="key"/> to <paramref name="value"/>, adding it where missing.
        /// </summary>
        public static TValue AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value) =>
            dictionary[key] = value;
    }
}
