/*
 * Holds the Redis host and port with sliding and absolute expiry values, which the cache service
 * reads as minutes.
 */
using GALREVAN.Framework.Cache.Configs;

namespace GALREVAN.Framework.Cache.Redis.Configs
{
    public class RedisCacheSettings : CacheSettings
    {
        public int CacheSlidingExpiration { get; set; }
        public int CacheAbsoluteExpiration { get; set; }
        public string Host { get; set; }
        public string Port { get; set;}
    }
}
