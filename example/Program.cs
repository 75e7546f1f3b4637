// Wires the cache as an application does, then runs each job once against Redis on 127.0.0.1:6390.
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Cache.Redis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Only Host and Port are given, under the CacheSettings section; the tests expect that an empty
// value for either one registers no service.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string>
    {
        ["CacheSettings:Host"] = "127.0.0.1",
        ["CacheSettings:Port"] = "6390",
    })
    .Build();
// GetRequiredService throws if the registration added no ICacheService, so a bad configuration
// stops the run here.
var cache = new ServiceCollection()
    .RegisterRedisCacheComponents(configuration)
    .BuildServiceProvider()
    .GetRequiredService<ICacheService>();

await cache.Set("example:a", "first");
await cache.Set("example:b", "second");
Console.WriteLine($"Set example:a and example:b; Get example:a -> {await cache.Get<string>("example:a")}");
// The prefix removal at the end deletes example:c, so a later complete run finds it missing again
// and the factory supplies the value.
Console.WriteLine($"GetOrCreate example:c -> {await cache.GetOrCreate("example:c", () => Task.FromResult("created"))}");
await cache.Remove("example:a");
// A removed key reads as default, which is null for string, so ?? prints (none).
Console.WriteLine($"Remove example:a; Get example:a -> {await cache.Get<string>("example:a") ?? "(none)"}");
Console.WriteLine($"RemoveAllAsync [example:b] -> {await cache.RemoveAllAsync(new[] { "example:b" })}");
// By this point only example:c is still stored under the prefix.
Console.WriteLine($"RemoveByPrefixAsync example: -> {await cache.RemoveByPrefixAsync("example:")}");
