/*
 * Serves two POST endpoints: one deletes user operation-permission rows by id inside a transaction
 * and then resets the menu cache, the other lists enabled system groups, with their company short
 * name, that a given user is not yet in. The group listing applies optional grid filters and a
 * sort string. The sort string is checked by IsColumnSort before dynamic LINQ ordering, so
 * anything it rejects falls back to ordering by Name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using Evrerel.VxeGrid;

namespace Evrerel.Api.Controllers;

public partial class SystemController : BaseController
{
    #region User Group

    [HttpPost]
    public async Task<IActionResult> EditUserPermission(EditableRequestModel<UserOpPermission> model)
    {
        try
        {
            var req = model.Data;
            var operation = model.Operation;
            // Passes when a delete is requested or data is supplied. If neither holds, nothing
            // changes and the method ends with Ok.
            if ((operation != null && operation == "del") || req != null)
            {
                if (operation == "del")
                {
                    if (!Permission.CanDelete)
                    {
                        return Forbid();
                    }

                    // If the id list cannot be read or is empty, no transaction is opened and Ok
                    // is returned.
                    if (model.TryGetIdList(out var idList))
                    {
                        if (idList.Count > 0)
                        {
                            using var trans = _db.Database.BeginTransaction();
                            try
                            {
                                foreach (var id in idList)
                                {
                                    // Ids with no matching row are skipped silently, so a partly
                                    // stale id list still deletes the rows that exist.
                                    var delEntity = _db.UserOpPermissions.FirstOrDefault(f => f.Id == id);
                                    if (delEntity != null)
                                    {
                                        _db.UserOpPermissions.Remove(delEntity);
                                    }
                                }

                                // The removals are saved together and committed once. A failure
                                // anywhere rolls back every deletion in the batch.
                                await _db.SaveChangesAsync();
                                trans.Commit();

                                // Runs only after a successful commit, because the catch block
                                // returns before reaching this line.
                                _menuService.ResetCache();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("System/EditUserPermission/Del error {err}", ex);
                                trans.Rollback();
                                // Failures here return a plain anonymous object with the innermost
                                // exception message, not an ApiResult.
                                return Json(new
                                {
                                    success = false,
                                    message = ex.GetBaseException().Message
                                });
                            }
                        }
                    }
                }
                else
                {
                    return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            }
        }
        catch (Exception ex)
        {
            return Json(ApiResult.Error(ex.GetBaseException().Message));
        }

        return Json(ApiResult.Ok());
    }

    [HttpPost]
    public async Task<IActionResult> GetGroupByUserId(VxePagerQuery model)
    {
        var extData = model.ExtensionData;
        // A missing "userId" key leaves userId null, so the next query matches rows whose
        // SystemUserId is null.
        string userId = extData.TryGetValue("userId", out var id) ? id.ToString() : null;
        string filters = model.Filters;
        string sorts = model.Sorts;

        // Member group ids are loaded first, so the list Contains below can be translated into an
        // SQL IN condition.
        var groupUsers =
            await _db.SystemGroupUsers.Where(f => f.SystemUserId == userId).Select(s => s.SystemGroupId)
                .ToListAsync();
        var query = _db.SystemGroups.AsNoTracking()
            .Join(_db.Companies, s => s.CompanyId, c => c.Id, (s, c) => new {s, c})
            .Where(w => w.s.Enabled && !groupUsers.Contains(w.s.Id)).Select(s => new
            {
                s.s.Id,
                s.s.Catalog,
                s.s.Name,
                s.s.IsDefault,
                s.s.CompanyId,
                s.s.MenuType,
                CompanyName = s.c.ShortName
            });


        if (!string.IsNullOrWhiteSpace(filters))
        {
            var filter = JsonSerializer.Deserialize<VxeFilter>(filters);
            query = query.Where(filter);
        }

        // For example, "CompanyName desc" is kept, while "Name desc extra" is rejected and
        // ordering uses "Name".
        string order = string.IsNullOrWhiteSpace(sorts) || !IsColumnSort(query, sorts) ? "Name" : sorts;
        query = query.OrderBy(order);

        // Queries are deferred, so without read permission the database is never queried and an
        // empty Ok is returned.
        if (Permission.CanRead)
        {
            try
            {
                var vms = await query.ToListAsync();
                return Json(ApiResult.Ok(vms));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetGroupByUserId");
                return BadRequest(ApiResult.Error(ex.Message));
            }
        }

        return Json(ApiResult.Ok());
    }

    private static bool IsColumnSort(IQueryable query, string sorts)
    {
        // Valid names are the projected properties of the query's element type, compared
        // case-insensitively.
        var names = query.ElementType.GetProperties().Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var part in sorts.Split(','))
        {
            // A trailing comma, as in "Name,", yields an empty part with zero tokens, so the whole
            // string is rejected.
            var tokens = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length is < 1 or > 2 || !names.Contains(tokens[0]))
            {
                return false;
            }

            if (tokens.Length == 2 && !new[] { "asc", "desc", "ascending", "descending" }
                    .Contains(tokens[1], StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    #endregion
}
