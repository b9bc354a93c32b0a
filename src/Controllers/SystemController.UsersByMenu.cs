/*
 * Lists the enabled users who have no permission row for a given menu ID, as a grid result. The
 * menu ID comes from the query's extension data. A JSON filter may narrow the rows. The sort
 * string is used only when IsValidOrdering accepts it against the projected columns; otherwise
 * rows sort by Name. Data is returned only when the caller can read.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using Evrerel.Api;
using Evrerel.EF.Core.Stores;
using Evrerel.VxeGrid;

namespace Evrerel.Api.Controllers
{
    /// <summary>
    /// 系统设置控制器
    /// </summary>
    public partial class SystemController : BaseController
    {
        /// <summary>
        /// 获取未分配某菜单ID的用户列表
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<IActionResult> GetUsersByMenuId(VxePagerQuery model)
        {
            var filters = model.Filters;
            var sorts = model.Sorts;
            // When the request carries no "menuId" entry, menuId stays null.
            var menuId = model.ExtensionData.TryGetValue("menuId", out var menuIdValue) ? menuIdValue.ToString() : null;

            // 获取已分配该菜单的用户ID
            var menuUsers = await _db.UserOpPermissions
                .Where(f => f.LeftMenuId == menuId)
                .Select(s => s.UserId)
                .ToListAsync();

            // The exclusion uses the IDs loaded above, so two queries run against the database.
            var query =  _db.Users
                .AsNoTracking()
                .Where(s => s.Enabled && !menuUsers.Contains(s.Id))
                .Select(s => new
                {
                    s.Id,
                    Name = s.DisplayName,
                    s.Email,
                    s.UserName,
                    s.AccountType
                });

            if (!string.IsNullOrWhiteSpace(filters))
            {
                var filter = JsonSerializer.Deserialize<VxeFilter>(filters)!;
                query = query.Where(filter);
            }

            // For example, "Email desc, Id" is accepted, while "Email drop" or "Phone" falls back
            // to "Name".
            var orderBy = string.IsNullOrWhiteSpace(sorts) || !IsValidOrdering(sorts, query.ElementType)
                ? "Name"
                : sorts;
            query = query.OrderBy(orderBy!);

            // Without read permission the query never runs, and an Ok result without rows is
            // returned.
            if (Permission.CanRead)
            {
                try
                {
                    // Rows are deduplicated by Id in memory after the query runs, keeping its
                    // order.
                    var tableData = query.ToList().DistinctBy(d => d.Id)
                       .ToVxeApiResult();
                    return Json(tableData);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, nameof(GetUsersByMenuId));
                    // The exception message is logged and also sent back in the error body.
                    return BadRequest(ApiResult.Error(ex.Message));
                }
            }
            return Json(ApiResult.Ok());
        }

        private static bool IsValidOrdering(string ordering, Type elementType)
        {
            // Names come from the anonymous projection and match case-insensitively, so "email"
            // matches Email.
            var names = elementType.GetProperties().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var directions = new[] { "asc", "ascending", "desc", "descending" };
            foreach (var part in ordering.Split(',', StringSplitOptions.TrimEntries))
            {
                // A null separator array splits on whitespace.
                var tokens = part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                // An empty part, such as the one after the comma in "Name,", has no tokens and
                // fails.
                if (tokens.Length == 0 || tokens.Length > 2 || !names.Contains(tokens[0]))
                {
                    return false;
                }
                if (tokens.Length == 2 && !directions.Contains(tokens[1], StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
