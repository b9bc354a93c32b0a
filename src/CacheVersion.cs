using System.Collections.Concurrent;

namespace Evrerel.Api
{
    /// <summary>
    /// A version number for each named cache; raising it tells clients to reload that cache.
    /// </summary>
    public class CacheVersion
    {
        private readonly ConcurrentDictionary<string, long> versions = new();

        public long UpgradeCacheVersion(string name) => versions.AddOrUpdate(name, 1, (_, version) => version + 1);
    }
}
