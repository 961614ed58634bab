/*
 * Attaches a dictionary of lazily created values, keyed by any key, to an object instance without
 * keeping that instance alive; the weak table releases the dictionary once the instance is
 * collected.
 */
using System;
using System.Runtime.CompilerServices;

namespace Skybound.Responsive
{
    public static class WeakPropertyCache
    {
        private static readonly ConditionalWeakTable<object, System.Collections.Concurrent.ConcurrentDictionary<object, object>> CachedData = new ConditionalWeakTable<object, System.Collections.Concurrent.ConcurrentDictionary<object, object>>();

        public static TResult GetOrCreate<TKey, TResult>(object instance, TKey key, Func<TKey, TResult> createValue)
        {
            Require.NotNull(instance, nameof(instance));
            Require.NotNull(createValue, nameof(createValue));
            // Under concurrent calls for one key, GetOrAdd may run createValue more than once, but
            // only one result is stored and returned.
            return (TResult)CachedData.GetValue(instance, k => new System.Collections.Concurrent.ConcurrentDictionary<object, object>()).GetOrAdd(key, k => createValue((TKey)k));
        }
    }
}
