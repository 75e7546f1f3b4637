/*
 * Binds Redis settings from configuration and, when a host and port are present, registers those
 * settings, a StackExchange.Redis-backed IDistributedCache at host:port, and RedisCacheService as
 * the singleton ICacheService. Zero expiry values are replaced with defaults before registration.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Redis.Configs;

namespace GALREVAN.Framework.Cache.Redis
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterRedisCacheComponents(this IServiceCollection services, IConfiguration configuration)
        {
            // The "CacheSettings" section is used whenever it binds to an object. The
            // "RedisCacheSettings" section is read only when that first bind gives null.
            var redisCacheSettings = configuration.GetSection("CacheSettings").Get<RedisCacheSettings>()
                ?? configuration.GetSection("RedisCacheSettings").Get<RedisCacheSettings>();

            // Without settings, a host or a port, the method returns and adds no services.
            if(redisCacheSettings is null ||
                string.IsNullOrEmpty(redisCacheSettings.Host) ||
                string.IsNullOrEmpty(redisCacheSettings.Port))
            {
                return services;
            }
                

            // A zero absolute expiry becomes 1 minute and a zero sliding expiry becomes 5 minutes.
            // This way the service's default Set never builds a zero time span from them.
            if (redisCacheSettings.CacheAbsoluteExpiration == 0)
                redisCacheSettings.CacheAbsoluteExpiration = 1;

            if (redisCacheSettings.CacheSlidingExpiration == 0)
                redisCacheSettings.CacheSlidingExpiration = 5;

            services.AddSingleton(typeof(RedisCacheSettings), redisCacheSettings);
            services.AddStackExchangeRedisCache(options =>
            {
                options.Configuration = redisCacheSettings.Host + ":" + redisCacheSettings.Port;
            });

            services.AddSingleton<ICacheService, RedisCacheService>();
            return services;
        }
    }
}
