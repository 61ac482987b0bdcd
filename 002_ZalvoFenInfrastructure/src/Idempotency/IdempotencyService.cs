/*
 * Keeps the JSON response for a caller-supplied key in a distributed cache, so a repeated request
 * with that key can be detected and answered with the stored result instead of being processed
 * again.
 */
using ZalvoFen.Application.Common.Interfaces;
using Microsoft.Extensions.Caching.Distributed;

namespace ZalvoFen.Infrastructure.Idempotency;

public class IdempotencyService : IIdempotencyService
{
    private readonly IDistributedCache _cache;
    private readonly DistributedCacheEntryOptions _cacheOptions;

    public IdempotencyService(IDistributedCache cache)
    {
        _cache = cache;
        // Expiry counts from each write, so storing the same key again restarts the 48 hours.
        _cacheOptions = new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(48)
        };
    }

    public async Task<bool> CheckIfKeyExistsAsync(string key)
    {
        var value = await _cache.GetAsync(key);
        return value != null;
    }

    public async Task<string?> GetResponseAsync(string key)
    {
        return await _cache.GetStringAsync(key);
    }

    public async Task StoreResponseAsync(string key, string responseJson)
    {
        await _cache.SetStringAsync(key, responseJson, _cacheOptions);
    }
}
