/*
 * Stores and reads cache entries as JSON strings through IDistributedCache, with expiry given in
 * minutes. GetOrCreate reads the cache, then takes a per-key semaphore and reads again before
 * running the factory, so in this process concurrent misses on one key wait for each other.
 * Overloads without expiry arguments use the configured values. Prefix removal opens its own
 * StackExchange.Redis connection from the configured host and port.
 */
using Microsoft.Extensions.Caching.Distributed;
using GALREVAN.Framework.Cache.Redis.Configs;
using StackExchange.Redis;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GALREVAN.Framework.Cache.Redis
{
    public class RedisCacheService : ICacheService
    {
        private readonly RedisCacheSettings _redisCacheSettings = null;
        private readonly IDistributedCache _cache;

        /// <summary>
        /// One semaphore per key, so only callers asking for the same missing key wait on each
        /// other; an entry is removed once its holder releases it.
        /// </summary>
        ConcurrentDictionary<object, SemaphoreSlim> _locks = new ConcurrentDictionary<object, SemaphoreSlim>();

        /// <summary>
        /// When the settings are null or lack a host or port, the constructor returns early and
        /// leaves both fields unset, including the cache.
        /// </summary>
        public RedisCacheService(RedisCacheSettings redisCacheSettings, IDistributedCache cache)
        {
            if (redisCacheSettings is null ||
                string.IsNullOrEmpty(redisCacheSettings.Host) ||
                string.IsNullOrEmpty(redisCacheSettings.Port))
                return;

            _redisCacheSettings = redisCacheSettings;
            _cache = cache;
        }

        public virtual async Task<TItem> Get<TItem>(string key)
        {
            // A missing key gives null here, and the method then returns the type's default value.
            var cacheString = await _cache.GetStringAsync(key);
            if (cacheString != null)
                return JsonSerializer.Deserialize<TItem>(cacheString);
            return default(TItem);
        }

        public virtual async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry)
        {
            return await GetOrCreate<TItem>(key, createEntry, _redisCacheSettings.CacheSlidingExpiration, _redisCacheSettings.CacheAbsoluteExpiration);
        }

        public virtual async Task<TItem> GetOrCreate<TItem>(string key, Func<Task<TItem>> createEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
        {
            var cacheEntry = await Get<TItem>(key);
            // A miss is the type's default value (null, or 0 for an int), and it goes on to the
            // locked path; a stored default value counts as a miss too.
            if (!EqualityComparer<TItem>.Default.Equals(cacheEntry, default))
                return cacheEntry;
            //Define Locker
            SemaphoreSlim mylock = _locks.GetOrAdd(key, k => new SemaphoreSlim(1, 1));

            await mylock.WaitAsync();
            try
            {
                //Get after get lock
                cacheEntry = await Get<TItem>(key);
                // A caller that held the lock earlier may have stored the entry while this one
                // waited, so a hit here skips the factory.
                if (!EqualityComparer<TItem>.Default.Equals(cacheEntry, default))
                    return cacheEntry;

                cacheEntry = await createEntry();
                // A null factory result is returned as the default value without being written, so
                // the next call runs the factory again.
                if (cacheEntry == null)
                    return default(TItem);

                await Set(key, cacheEntry, cacheSlidingExpiration, cacheAbsoluteExpiration);

            }
            finally
            {
                mylock.Release();
                // This TryRemove overload deletes the entry only while the key still maps to this
                // same semaphore instance.
                _locks.TryRemove(new KeyValuePair<object, SemaphoreSlim>(key, mylock));
            }

            return cacheEntry;
        }

        public virtual async Task Remove(string key)
        {
            await _cache.RemoveAsync(key);
        }

        public virtual async Task<int> RemoveByPrefixAsync(string prefix)
        {
            // Opens a separate connection on each call, apart from the one IDistributedCache uses;
            // it is disposed when the call returns.
            using var connect = ConnectionMultiplexer.Connect(_redisCacheSettings.Host + ":" + _redisCacheSettings.Port);
            int removed = 0;
            foreach (var endPoint in connect.GetEndPoints())
            {
                var server = connect.GetServer(endPoint);
                // Scans database -1, the connection's default, for keys matching the prefix
                // followed by "*", 250 per page. ToArray collects every page before the delete, so
                // for prefix "user:" all "user:*" keys on this endpoint go in one call.
                var keys = server.Keys(-1, prefix + "*", pageSize: 250).ToArray();

                await connect.GetDatabase().KeyDeleteAsync(keys); 

                // The count adds the keys found by the scan, not the number the delete reports,
                // and sums over all endpoints.
                removed += keys.Length;
            }

            return removed;
        }

        public virtual async Task<int> RemoveAllAsync(IEnumerable<string> keys = null)
        {
            if (keys is null)
                return 0;
            int removed = 0;

            foreach (var key in keys)
            {
                // Null or empty keys are skipped and not counted. Every other key is counted once
                // Remove returns, whether or not it existed, so a duplicate key is counted each
                // time it appears.
                if(!string.IsNullOrEmpty(key))
                {
                    await Remove(key);
                    removed++;
                }
            }

            return removed;
        }


        public virtual async Task Set<TItem>(string key, TItem cacheEntry)
        {
            await Set(key, cacheEntry, _redisCacheSettings.CacheSlidingExpiration, _redisCacheSettings.CacheAbsoluteExpiration);
        }

        public virtual async Task Set<TItem>(string key, TItem cacheEntry, int cacheSlidingExpiration, int cacheAbsoluteExpiration)
        {
            // Both values are minutes and must be positive, because the options reject zero or
            // negative spans. With sliding 5 and absolute 1, the entry lasts at most one minute
            // after this write, even if it is read within that minute.
            var options = new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(cacheAbsoluteExpiration),
                SlidingExpiration = TimeSpan.FromMinutes(cacheSlidingExpiration)
            };
            await _cache.SetStringAsync(key, JsonSerializer.Serialize(cacheEntry), options);
        }
    }
}
