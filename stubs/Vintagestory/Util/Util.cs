// Stand-in for the game's helpers (Vintagestory.API.Util and a read-only dictionary).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class ArrayExtensions
    {
        public static T[] Append<T>(this T[] array, params T[] value) => (array ?? Array.Empty<T>()).Concat(value ?? Array.Empty<T>()).ToArray();
        public static T[] Append<T>(this T[] array, T value) => (array ?? Array.Empty<T>()).Concat(new[] { value }).ToArray();
    }

    public delegate T CreateCachableObjectDelegate<T>();

    public static class ObjectCacheUtil
    {
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, Dictionary<string, object>> caches = new();
        public static T GetOrCreate<T>(ICoreAPI api, string key, CreateCachableObjectDelegate<T> onRequireCreate)
        {
            // Unlike the game, which keeps these entries in the API's ObjectCache dictionary, this
            // stub keeps one dictionary per API instance in a separate weak table.
            var cache = caches.GetOrCreateValue(api);
            if (!cache.TryGetValue(key, out var v)) cache[key] = v = onRequireCreate();
            return (T)v;
        }
    }
}

namespace Vintagestory.API.Datastructures
{
    /// <summary>A read-only dictionary whose indexer gives default for a missing key; keeps insertion order.</summary>
    public class RelaxedReadOnlyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly List<KeyValuePair<TKey, TValue>> items;
        public RelaxedReadOnlyDictionary(IEnumerable<KeyValuePair<TKey, TValue>> items) { this.items = items.ToList(); }
        public TValue this[TKey key] => items.FirstOrDefault(kv => Equals(kv.Key, key)).Value;
        public int Count => items.Count;
        public IEnumerable<TValue> Values => items.Select(kv => kv.Value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
