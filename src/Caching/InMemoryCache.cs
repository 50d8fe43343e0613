/*
 * Wraps IMemoryCache with a get-or-create call: GetOrSet returns the cached object, or runs the
 * callback and stores its result with an absolute expiry of 30 minutes by default.
 */
using TELTATRO.Common.Caching;
using Microsoft.Extensions.Caching.Memory;

namespace TELTATRO.ServiceInfrastructure.Caching
{
    public class InMemoryCache : ICache
    {
        private readonly IMemoryCache _cache;
        private readonly int _cacheAbsoluteExpirationInMinutes;

        public InMemoryCache(
            IMemoryCache memoryCache,
            int cacheAbsoluteExpirationInMinutes = 30)
        {
            _cacheAbsoluteExpirationInMinutes = cacheAbsoluteExpirationInMinutes;
            _cache = memoryCache;
        }

        public T GetOrSet<T>(string cacheKey, Func<T> getItemCallback) where T : class
        {
            // A missing entry, a null entry or an entry of another type all count as a miss, so a
            // callback that returns null runs again on every call.
            if (_cache.Get(cacheKey) is not T item)
            {
                item = getItemCallback();
                _cache.Set(cacheKey, item, DateTimeOffset.UtcNow.AddMinutes(
                    _cacheAbsoluteExpirationInMinutes));
            }

            return item;
        }
    }
}
