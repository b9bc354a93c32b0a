using System.Collections.Concurrent;
using Evrerel.Store.System;

namespace Evrerel.Menu
{
    /// <summary>
    /// Each user's grants, page code to permission flags, as the permission look-up last read them.
    /// </summary>
    public class MenuCache
    {
        private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, OperationPermission>> grants = new();

        public IReadOnlyDictionary<string, OperationPermission> GetOrAdd(string userId, Func<string, IReadOnlyDictionary<string, OperationPermission>> load) => grants.GetOrAdd(userId, load);

        public void Reset() => grants.Clear();
    }
}
