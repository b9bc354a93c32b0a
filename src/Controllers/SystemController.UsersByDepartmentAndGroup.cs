/*
 * Returns paged lists of enabled users who are not yet members of a given department or group.
 * Both actions load the member ids first, query users excluding them, apply the optional JSON
 * filter, and pass the requested sort through BuildSortOrder. The sort is checked against the
 * projected row's property names before Dynamic LINQ ordering and paging run. The read-permission
 * check comes after the query is built, so a caller without it gets a successful result with null
 * data rather than an error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evrerel.Permissions;
using Evrerel;
using Evrerel.EF.Core.Stores;
using Evrerel.Services.Cloud;
using Evrerel.Translation;
using Evrerel.VxeGrid;
using Evrerel.Store.System;

namespace Evrerel.Api.Controllers;

public partial class SystemController : BaseController
{
    public async Task<IActionResult> GetUserByDepartmentId(VxePagerQuery model)
    {
        var filterString = model.Filters;
        var sortString = model.Sorts;

        // 部门ID
        var departmentId = model.ExtensionData.TryGetValue("departmentId", out var departmentIdValue) ? departmentIdValue.ToString() : null;


        // Member ids are loaded into memory first so the user query below can exclude them with
        // Contains, which EF translates into an IN list.
        var deptUsers = await _db.DepartmentUsers
            .Where(f => f.DepartmentId == departmentId)
            .Select(s => s.UserId)
            .ToListAsync();

        // DisplayName is exposed as UserName in the projection, so sort names are matched against
        // the projected names, not the entity's.
        var list = _db.Users.AsNoTracking()
            .Where(s => s.Enabled && !deptUsers.Contains(s.Id))
            .Select(s => new
            {
                s.Id,
                UserName = s.DisplayName,
                s.AccountType,
                s.Email,
                s.FirstName,
                s.LastName
            });

        if (!string.IsNullOrWhiteSpace(filterString))
        {
            var filter = JsonSerializer.Deserialize<VxeFilter>(filterString);

            list = list.Where(filter);
        }

        // With no requested sort, users are ordered by UserName, then Email.
        sortString = BuildSortOrder(list, sortString, "UserName, Email");
        list = list.OrderBy(sortString);

        // Nothing from the user query has run yet, because the IQueryable is deferred; only the
        // member-id lookup has hit the database.
        if (!Permission.CanRead) return Json(ApiResult.Ok(null));

        try
        {
            // The filtered, sorted query is executed and paged here, and any failure is logged and
            // returned as a 400 carrying the exception message.
            var result = await list.ToVxeApiResultAsync(model);
            return Json(result);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "GetUserByDepartmentId");
            return BadRequest(ApiResult.Error(e.Message));
        }
    }


    /// <summary>
    /// 根据组ID获取用户
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    public async Task<IActionResult> GetUsersByGroupId(VxePagerQuery model)
    {
        var filterString = model.Filters;
        var sortString = model.Sorts;

        // 组ID
        var groupId = model.ExtensionData.TryGetValue("groupId", out var groupIdValue) ? groupIdValue.ToString() : null;


        var groupUsers = await _db.SystemGroupUsers
            .Where(f => f.SystemGroupId == groupId)
            .Select(s => s.SystemUserId)
            .ToListAsync();

        var list = _db.Users.AsNoTracking()
            .Where(s => s.Enabled && !groupUsers.Contains(s.Id))
            .Select(s => new
            {
                s.Id,
                UserName = s.DisplayName,
                s.AccountType,
                s.Email,
                s.FirstName,
                s.LastName
            });

        if (!string.IsNullOrWhiteSpace(filterString))
        {
            var filter = JsonSerializer.Deserialize<VxeFilter>(filterString);

            list = list.Where(filter);
        }

        // Unlike the department list, the default order here is by Email alone.
        sortString = BuildSortOrder(list, sortString, "Email");
        list = list.OrderBy(sortString);

        if (!Permission.CanRead) return Json(ApiResult.Ok(null));

        try
        {
            var result = await list.ToVxeApiResultAsync(model);
            return Json(result);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "GetUsersByGroupId");
            return BadRequest(ApiResult.Error(e.Message));
        }
    }

    /// <summary>
    /// Every comma-separated entry must name a property of T (case-insensitive) with an optional
    /// direction, and one bad entry returns the whole fallback. For example, "username DESC, email"
    /// becomes "UserName desc, Email asc", while "UserName up" returns the fallback. Only property
    /// names of T and the four direction words reach OrderBy.
    /// </summary>
    private static string BuildSortOrder<T>(IQueryable<T> source, string sort, string fallback)
    {
        if (string.IsNullOrWhiteSpace(sort)) return fallback;

        var properties = typeof(T).GetProperties();
        var parts = new List<string>();
        foreach (var item in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tokens = item.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Entries with zero or more than two tokens, such as "UserName desc extra", are
            // rejected.
            var property = tokens.Length is 1 or 2
                ? properties.FirstOrDefault(p => string.Equals(p.Name, tokens[0], StringComparison.OrdinalIgnoreCase))
                : null;
            if (property == null) return fallback;

            var direction = tokens.Length == 2 ? tokens[1].ToLowerInvariant() : "asc";
            if (direction is not ("asc" or "ascending" or "desc" or "descending")) return fallback;

            parts.Add($"{property.Name} {direction}");
        }

        // Parts can be empty for input such as ",", where every entry is removed by the split.
        return parts.Count == 0 ? fallback : string.Join(", ", parts);
    }
}
