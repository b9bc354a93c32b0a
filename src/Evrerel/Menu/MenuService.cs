using System.Security.Claims;
using Evrerel.Permissions;

namespace Evrerel.Menu
{
    /// <summary>
    /// Works out a user's permission on a page: role admin holds all; any other user the union of
    /// what is granted on the page code to the user and to the user's groups.
    /// </summary>
    public class MenuService(ISystemDbStore db, MenuCache cache)
    {
        public PagePermission GetPermission(ClaimsPrincipal user, string pageCode)
        {
            if (user.IsInRole("admin"))
            {
                return new PagePermission(OperationPermission.AllPermission);
            }
            var grants = cache.GetOrAdd(user.GetUserId() ?? "", LoadGrants);
            return new PagePermission(grants.GetValueOrDefault(pageCode));
        }

        public void ResetCache() => cache.Reset();

        private IReadOnlyDictionary<string, OperationPermission> LoadGrants(string userId)
        {
            var groupIds = db.SystemGroupUsers.Where(f => f.SystemUserId == userId).Select(s => s.SystemGroupId);
            var rows = db.UserOpPermissions.Where(f => f.UserId == userId).Select(s => new { s.PageCode, s.Permission }).ToList()
                .Concat(db.SystemGroupPermissions.Where(f => groupIds.Contains(f.SystemGroupId)).Select(s => new { s.PageCode, s.Permission }).ToList());
            var grants = new Dictionary<string, OperationPermission>();
            foreach (var row in rows.Where(r => r.PageCode != null))
            {
                grants[row.PageCode] = grants.GetValueOrDefault(row.PageCode) | row.Permission;
            }
            return grants;
        }
    }
}
