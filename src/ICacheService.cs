/*
 * Declares the asynchronous cache contract used by the example and the tests. It covers reads,
 * read-through creation from a factory, writes with default or given expiry values, and removal by
 * key, by key list or by prefix. The tests read the int results of the removal methods as numbers
 * of keys deleted.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task<TItem> Get<TItem>(string key);
        Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry);
        Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration);
        Task Remove(string key);
        Task<int> RemoveByPrefixAsync(string prefix);
        Task<int> RemoveAllAsync(IEnumerable<string> keys = null);
        Task Set<TItem>(string key, TItem cacheEntry);
        Task Set<TItem>(string key, TItem cacheEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration);
    }
}
