/*
 * Integration tests for the Redis-backed ICacheService. Each test builds the service through
 * RegisterRedisCacheComponents from in-memory configuration, then checks registration, round
 * trips, expiry and removal against a live server. A second, direct StackExchange.Redis connection
 * inspects time-to-live, key existence and the client list without going through the service.
 * xUnit creates a new instance for each test, so every test gets a fresh GUID key prefix and
 * cannot see another test's keys.
 */
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Redis;
using GALREVAN.Framework.Cache.Redis.Configs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Xunit;

namespace RedisCache.Tests
{
    // Runs against the Redis server that .ci/run starts on 127.0.0.1:6390; each test uses keys of its own.
    public class RedisCacheServiceTests
    {
        const string Host = "127.0.0.1";
        const string Port = "6390";
        /// <summary>
        /// The field is static, so all tests share one connection. allowAdmin=true is required
        /// because ClientList is an admin command in this client.
        /// </summary>
        static readonly IDatabase Redis = ConnectionMultiplexer.Connect(Host + ":" + Port + ",allowAdmin=true").GetDatabase();

        /// <summary>
        /// Being a record, Item compares by value in Assert.Equal, so a copy read back from Redis
        /// equals the original.
        /// </summary>
        public record Item(string Name, int Count);

        /// <summary>
        /// The N format gives 32 hex digits without hyphens. The trailing colon makes k a prefix
        /// that RemoveByPrefixAsync can target.
        /// </summary>
        readonly string k = Guid.NewGuid().ToString("N") + ":";
        readonly ICacheService cache = Provider(("CacheSettings:Host", Host), ("CacheSettings:Port", Port)).GetRequiredService<ICacheService>();

        /// <summary>
        /// A fresh container is built on each call, so each registration test sees only the
        /// settings it passes.
        /// </summary>
        static ServiceProvider Provider(params (string Key, string Value)[] settings)
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, s.Value)))
                .Build();
            return new ServiceCollection().RegisterRedisCacheComponents(configuration).BuildServiceProvider();
        }

        [Fact]
        public void Registration_BindsCacheSettingsAndDefaultsZeroExpiries()
        {
            // An absolute expiry of 0 reads back as 1, and the missing sliding expiry reads back
            // as 5, so zero or absent expiries get defaults.
            var settings = Provider(("CacheSettings:Host", Host), ("CacheSettings:Port", Port), ("CacheSettings:CacheAbsoluteExpiration", "0"))
                .GetRequiredService<RedisCacheSettings>();
            Assert.Equal((Host, Port, 1, 5), (settings.Host, settings.Port, settings.CacheAbsoluteExpiration, settings.CacheSlidingExpiration));
        }

        [Fact]
        public void Registration_ReadsRedisCacheSettingsWhenCacheSettingsIsAbsent()
        {
            // Only the RedisCacheSettings section is given, which tests the fallback from the
            // CacheSettings section name.
            var provider = Provider(("RedisCacheSettings:Host", Host), ("RedisCacheSettings:Port", Port));
            Assert.Equal(Port, provider.GetRequiredService<RedisCacheSettings>().Port);
            Assert.NotNull(provider.GetService<ICacheService>());
        }

        [Theory]
        [InlineData("", Port)]
        [InlineData(Host, "")]
        public void Registration_WithoutHostOrPort_RegistersNothing(string host, string port)
        {
            // GetService returns null instead of throwing, which lets this assert that nothing was
            // registered.
            Assert.Null(Provider(("CacheSettings:Host", host), ("CacheSettings:Port", port)).GetService<ICacheService>());
        }

        [Fact]
        public async Task SetThenGet_RoundTripsAnObject()
        {
            await cache.Set(k + "a", new Item("a", 2));
            Assert.Equal(new Item("a", 2), await cache.Get<Item>(k + "a"));
        }

        [Fact]
        public async Task Get_OfMissingKey_GivesDefault()
        {
            Assert.Null(await cache.Get<Item>(k + "missing"));
        }

        [Fact]
        public async Task Set_ExpiresAfterDefaultOrGivenMinutes()
        {
            await cache.Set(k + "default", 1);
            await cache.Set(k + "given", 1, 3, 10);
            // The default write expires in about 60 seconds. Set with 3 and 10 expires in about
            // 180 seconds, so the value 3 sets the time-to-live. The lower bounds allow 5 seconds
            // of elapsed time.
            Assert.InRange(Redis.KeyTimeToLive(k + "default").Value.TotalSeconds, 55, 60);
            Assert.InRange(Redis.KeyTimeToLive(k + "given").Value.TotalSeconds, 175, 180);
        }

        [Fact]
        public async Task GetOrCreate_CallsFactoryOnMissOnlyAndStoresResult()
        {
            var calls = 0;
            // ++calls records the call number in Count, so a second factory run would show up as
            // Count 2.
            Func<Task<Item>> factory = () => Task.FromResult(new Item("made", ++calls));
            Assert.Equal(new Item("made", 1), await cache.GetOrCreate(k + "g", factory));
            Assert.Equal(new Item("made", 1), await cache.GetOrCreate(k + "g", factory));
            Assert.Equal(1, calls);
            Assert.Equal(new Item("made", 1), await cache.Get<Item>(k + "g"));
        }

        [Fact]
        public async Task GetOrCreate_OfValueType_CallsFactoryOnMissAndStoresResult()
        {
            var calls = 0;
            // default(int) is 0, not null, so this covers miss detection for a value type.
            Assert.Equal(42, await cache.GetOrCreate(k + "n", () => { calls++; return Task.FromResult(42); }));
            Assert.Equal(1, calls);
            Assert.Equal(42, await cache.Get<int>(k + "n"));
        }

        [Fact]
        public async Task GetOrCreate_DoesNotStoreNullResult()
        {
            Assert.Null(await cache.GetOrCreate(k + "null", () => Task.FromResult<Item>(null)));
            // This is checked on the direct connection, because Get would return null whether or
            // not the key was stored.
            Assert.False(Redis.KeyExists(k + "null"));
        }

        [Fact]
        public async Task GetOrCreate_ConcurrentCallersOfOneMissingKeyRunFactoryOnce()
        {
            var calls = 0;
            // Eight callers start together while the factory waits 100 ms, so they all overlap on
            // the miss; calls ending at 1 means creation was run once per key.
            var results = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => cache.GetOrCreate(k + "c", async () =>
            {
                Interlocked.Increment(ref calls);
                await Task.Delay(100);
                return new Item("c", 1);
            })));
            Assert.Equal(1, calls);
            Assert.All(results, result => Assert.Equal(new Item("c", 1), result));
        }

        [Fact]
        public async Task Remove_DeletesTheEntry()
        {
            await cache.Set(k + "r", new Item("r", 1));
            await cache.Remove(k + "r");
            Assert.Null(await cache.Get<Item>(k + "r"));
        }

        [Fact]
        public async Task RemoveAllAsync_RemovesListedKeysAndCountsNoNullOrEmptyOnes()
        {
            await cache.Set(k + "1", 1);
            await cache.Set(k + "2", 2);
            // The null and "" entries are skipped and not counted, so four entries give 2.
            Assert.Equal(2, await cache.RemoveAllAsync(new[] { k + "1", null, "", k + "2" }));
            // KeyExists over an array returns how many of the keys exist, so 0 means both were
            // deleted.
            Assert.Equal(0, Redis.KeyExists(new RedisKey[] { k + "1", k + "2" }));
            // A null list, which is the parameter default, removes nothing and returns 0.
            Assert.Equal(0, await cache.RemoveAllAsync(null));
        }

        [Fact]
        public async Task RemoveByPrefixAsync_RemovesOnlyTheKeysUnderThePrefix()
        {
            // There are two keys under k + "p:" and one sibling, k + "other", that the prefix must
            // not match.
            foreach (var key in new[] { k + "p:1", k + "p:2", k + "other" })
                await cache.Set(key, 1);
            var server = Redis.Multiplexer.GetServer(Host + ":" + Port);
            // Redis client IDs only increase, so any ID above this maximum belongs to a connection
            // opened later, here during the prefix removal.
            var lastClient = server.ClientList().Max(c => c.Id);
            Assert.Equal(2, await cache.RemoveByPrefixAsync(k + "p:"));
            Assert.Equal(1, Redis.KeyExists(new RedisKey[] { k + "p:1", k + "p:2", k + "other" }));
            // The connection it opens for the call is closed again.
            for (var i = 0; i < 50 && server.ClientList().Any(c => c.Id > lastClient); i++)
                await Task.Delay(20);
            // The loop above waits up to 50 × 20 ms, about one second, for that connection to
            // close before this final check.
            Assert.DoesNotContain(server.ClientList(), c => c.Id > lastClient);
        }
    }
}
