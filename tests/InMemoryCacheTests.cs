/*
 * Checks that InMemoryCache.GetOrSet calls its factory only on a miss. A stored value of a type
 * other than the one requested also counts as a miss, and the new value then replaces it in the
 * MemoryCache.
 */
using Microsoft.Extensions.Caching.Memory;
using TELTATRO.ServiceInfrastructure.Caching;

namespace TELTATRO.ServiceInfrastructure.Tests;

public class InMemoryCacheTests
{
    [Fact]
    public void GetOrSet_runs_the_callback_on_a_miss_only_and_treats_another_type_as_a_miss()
    {
        using MemoryCache memoryCache = new(new MemoryCacheOptions());
        InMemoryCache cache = new(memoryCache);
        int calls = 0;

        Assert.Equal("first", cache.GetOrSet("key", () => { calls++; return "first"; }));
        Assert.Equal("first", cache.GetOrSet("key", () => { calls++; return "second"; }));
        Assert.Equal(1, calls);

        List<string> list = cache.GetOrSet("key", () => new List<string> { "other type" });
        Assert.Equal("other type", Assert.Single(list));
        Assert.Same(list, memoryCache.Get("key"));
    }
}
