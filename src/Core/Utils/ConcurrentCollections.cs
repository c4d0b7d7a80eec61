using System.Collections.Concurrent;

namespace Json.Core.Utils
{
    /// <summary>
    /// The caches' dictionary: the framework's, plus SetValue, which adds or replaces.
    /// </summary>
    internal class ConcurrentDictionaryCustom<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
        public void SetValue(TKey key, TValue value)
        {
            this[key] = value;
        }
    }

    internal class ConcurrentQueueCustom<T> : ConcurrentQueue<T>
    {
    }
}
