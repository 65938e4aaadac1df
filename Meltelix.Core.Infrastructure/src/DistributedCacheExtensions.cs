/*
 * Adds typed JSON get and set helpers to IDistributedCache. Every key is lowercased and then
 * trimmed, so " Foo" and "foo" reach the same entry. Reads return default(T) on a missing entry or
 * any failure and log the error, and an entry whose JSON cannot be read as T is removed. Async
 * calls without a token get a five-second timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Meltelix.Core.Infrastructure.Logging;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Meltelix.Core.Infrastructure
{
    public static class DistributedCacheExtensions
    {
        /// <summary>
        /// Created once in the static constructor from ApplicationLoggerFactory and shared by all
        /// methods.
        /// </summary>
        private static readonly ILogger Logger;

        static DistributedCacheExtensions()
        {
            Logger = ApplicationLoggerFactory.CreateLogger("DistributedCacheExtensions");
        }

        public static async Task<T> GetAsync<T>(this IDistributedCache cache, string key,
            CancellationToken token = new CancellationToken())
        {
            ThrowException.IfNullOrWhiteSpace(key);

            try
            {
                key = key.ToLower().Trim();

                // A token equal to default, meaning none was passed, is replaced by one that
                // cancels after five seconds; a timeout lands in the general catch and yields
                // default.
                if (token == default) token = new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;
                var serializedResult = await cache.GetStringAsync(key, token);
                // A missing key gives null and is treated the same as an empty string.
                if (string.IsNullOrEmpty(serializedResult)) return default;

                var result = JsonConvert.DeserializeObject<T>(serializedResult);
                return result;
            }
            catch (JsonException jex)
            {
                // The unreadable entry is deleted so the next read misses instead of failing
                // again; the key here is already normalized.
                await cache.RemoveAsync(key, new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);
                Logger.LogError(jex, "Cache value deserialization error {CacheKey}", key);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to fetch data from cache for key {CacheKey}", key);
            }

            return default;
        }

        public static T Get<T>(this IDistributedCache cache, string key)
        {
            ThrowException.IfNullOrWhiteSpace(key);

            try
            {
                key = key.ToLower().Trim();

                // This synchronous path has no timeout.
                var serializedResult = cache.GetString(key);
                if (string.IsNullOrEmpty(serializedResult)) return default;
                var result = JsonConvert.DeserializeObject<T>(serializedResult);
                return result;
            }
            catch (JsonException jex)
            {
                cache.Remove(key);
                Logger.LogError(jex, "Cache value deserialization error {CacheKey}", key);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to fetch data from cache for key {CacheKey}", key);
            }

            return default;
        }

        public static async Task<string> AddOrUpdateAsync<T>(this IDistributedCache cache,
            string key,
            T value,
            DistributedCacheEntryOptions cacheOptions = null,
            CancellationToken token = new CancellationToken())
        {
            try
            {
                // Unlike the reads, the key is not checked first: a null key throws here, is
                // logged, and null is returned.
                key = key.ToLower().Trim();

                var options = cacheOptions ?? new DistributedCacheEntryOptions().SetSlidingExpiration(
                    TimeSpan.FromDays(30));

                var serializedString = JsonConvert.SerializeObject(value);

                await cache.SetStringAsync(key, serializedString, options,
                    token == default
                        ? new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token
                        : token);

                // The JSON text is returned so callers can reuse it; null signals that caching
                // failed.
                return serializedString;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to cache the object with key {CacheKey}", key);
            }

            return null;
        }
    }
}
