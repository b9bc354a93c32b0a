/*
 * Serves the table-layout admin endpoints: a filtered, sorted and paged list; edit or delete of
 * layouts; and regeneration through a layout service. TableLayoutQuery builds the list query and
 * GetTableLayoutList pages it into a grid result. EditTableLayout dispatches on the request's
 * Operation string and checks the matching permission before each operation. Two recursive helpers
 * give a group or a user a permission row for a menu and its ancestors, with full rights on leaf
 * menus and access-only rights on the rest. All members share the controller's database context,
 * permission object and translator.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Evrerel.Api.Services;
using Evrerel.EF.Core.Stores;
using Evrerel.Menu;
using Evrerel.Store.System;
using Evrerel.Translation;
using Evrerel.VxeGrid;

namespace Evrerel.Api.Controllers;

public partial class SystemController : BaseController
{
    /// <summary>
    /// Projects each layout with its columns ordered by ColOrder, then applies the optional JSON
    /// filter and a dynamic sort. The query is untyped because the projection is anonymous.
    /// </summary>
    private IQueryable TableLayoutQuery(VxeQuery model)
    {
        string filters = model.Filters;
        string sort = model.Sorts;
        var query = _db.TableLayouts.Include(i => i.Columns)
            .Select(s => new
            {
                s.Id,
                s.TableName,
                s.TableDescription,
                s.Memo,
                s.CreateTime,
                s.UpdateTime,
                s.RowVersion,
                Columns = s.Columns.OrderBy(o => o.ColOrder).ToList()
            });
        if (!string.IsNullOrWhiteSpace(filters))
        {
            // Filters arrive as a JSON-serialized VxeFilter. A malformed string throws here, and
            // GetTableLayoutList catches that and returns BadRequest.
            var filter = JsonSerializer.Deserialize<VxeFilter>(filters);
            query = query.Where(filter!);
        }
        // An empty Sorts value sorts by "TableName". Any other value goes to the dynamic OrderBy
        // as it stands.
        var sortString = string.IsNullOrWhiteSpace(sort) ? "TableName" : sort;
        query = query.OrderBy(sortString)!;
        return query;
    }
    
    [HttpPost]
    [Permission(ActionName = "TableLayout")]
    public async Task<IActionResult> GetTableLayoutList(VxePagerQuery model)
    {
        // A caller without read rights still gets a success response, but it is an empty Ok result
        // instead of Forbid.
        if (Permission.CanRead)
        {
            try
            {
                // The same VxePagerQuery builds the query, as a VxeQuery, and also supplies the
                // paging.
                var result = await TableLayoutQuery(model).ToVxeApiResultAsync(model);
                return Json(result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, nameof(GetTableLayoutList));
                return BadRequest(ApiResult.Error(e.Message));
            }
        }

        return Json(ApiResult.Ok());
    }

    /// <summary>
    /// 修改
    /// </summary>
    [HttpPost]
    [Permission(ActionName = "TableLayout")]
    public async Task<IActionResult> EditTableLayout(EditableRequestModel<TableLayout> model)
    {
        try
        {
            var param = model.Data;
            var oper = model.Operation;
            var rowid = model.Ids;
            // Every operation except del needs Data; del may rely on Ids alone. A non-del call
            // with null Data skips the switch and returns Ok.
            if ((oper != "del" && param != null) || oper == "del")
            {
                switch (oper)
                {
                    // The permission guards come before their operation cases because switch cases
                    // are tested in order.
                    case "edit" when !Permission.CanEdit:
                        return Forbid();
                    case "edit":
                    {
                        if (string.IsNullOrWhiteSpace(param.TableName))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.TranslateFormat("error.msg.N_CannotEmpty","TableName")));
                        }
                        // Only a row found by Id is updated. An edit with no Id leaves the switch
                        // and returns Ok without saving.
                        if (!string.IsNullOrEmpty(param.Id))
                        {
                            var obj = await _db.TableLayouts.FirstOrDefaultAsync(f => f.Id == param.Id);
                            if (obj != null)
                            {
                                // Whatever CheckRowVersion throws is caught by the outer catch and
                                // returned as BadRequest.
                                model.CheckRowVersion(obj);

                                // Only Memo and the audit fields are written. TableName is checked
                                // above but never copied.
                                obj.Memo = param.Memo;
                                obj.UpdateUser = User.GetUserId();
                                obj.UpdateTime = DateTimeOffset.Now;

                                await _db.SaveChangesAsync();
                                return Json(ApiResult.Ok());
                            }
                            return BadRequest(ApiResult.Error(_translate.Translate("error.msg.NotFindInDatabase")));
                        }

                        break;
                    }

                    case "del" when !Permission.CanDelete:
                        return Forbid();
                    // This case needs delete rights and either Data or Ids. A del with neither
                    // falls to the bare case below and returns Ok.
                    case "del" when param != null || !string.IsNullOrEmpty(rowid):
                    {
                        var delIds = new List<string>();
                        // A non-empty Ids string wins over Data.Id. "a,b" yields two ids; an empty
                        // entry simply matches nothing.
                        if (!string.IsNullOrEmpty(rowid))
                        {
                            var ids = rowid.Split(',');
                            delIds.AddRange(ids);
                        }
                        else
                        {
                            if (param != null)
                            {
                                if (!string.IsNullOrEmpty(param.Id))
                                {
                                    delIds.Add(param.Id);
                                }
                            }
                        }
                        if (delIds.Count > 0)
                        {
                            // All deletions share one transaction. If one layout has details, the
                            // whole batch rolls back, including removals already saved in earlier
                            // loop passes.
                            await using var dbTransaction = await _db.Database.BeginTransactionAsync();
                            try
                            {
                                foreach (var id in delIds)
                                {
                                    var delObj = await _db.TableLayouts.FirstOrDefaultAsync(f => f.Id == id);

                                    if (delObj != null)
                                    {
                                        // A layout that still has detail rows blocks the delete,
                                        // and the transaction is rolled back before the error is
                                        // returned.
                                        if (await _db.TableLayoutDetails.AnyAsync(a => a.TableLayoutId == delObj.Id))
                                        {
                                            await dbTransaction.RollbackAsync();
                                            return BadRequest(ApiResult.Error("Detail is not empty, can not be deleted"));
                                        }
                                        _db.Remove(delObj);
                                    }
                                    // Each id is saved inside the transaction, but nothing commits
                                    // until every id has passed. An unknown id is skipped without
                                    // error.
                                    await _db.SaveChangesAsync();
                                }
                                await dbTransaction.CommitAsync();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogError("System/EditTableLayout/Del error {err}", ex);
                                await dbTransaction.RollbackAsync();
                                return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                            }
                        }

                        break;
                    }
                    case "del":
                        break;
                    default:
                        // Any Operation other than edit or del is rejected.
                        return BadRequest(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            }
        }
        catch (Exception e)
        {
            // Exceptions from the other branches, including the row-version check, come back as
            // BadRequest with the innermost message.
            return BadRequest(ApiResult.Error(e.GetBaseException().Message));
        }

        return Json(ApiResult.Ok());
    }

    [HttpPost]
    [Permission(ActionName = "TableLayout")]
    public async Task<IActionResult> GenerateTableLayout()
    {
        // Generating adds new layouts and rewrites existing ones, so it takes both rights.
        if (!Permission.CanAdd || !Permission.CanEdit)
        {
            return Forbid();
        }
        // The catalog and user ids are read before the try and passed to the generator.
        var systemId = _preference.SystemCatalogId;
        var userId = User.GetUserId();
        try
        {
            // The service is resolved from the request's services. The null-forgiving operator
            // means that, if the service is not registered, the call below throws a
            // NullReferenceException, which is caught and returned as BadRequest.
            var tableLayoutService = HttpContext.RequestServices.GetService<ITableLayoutService>()!;
            await tableLayoutService.GenerateTableLayoutAsync(userId, systemId);
        }
        catch (Exception ex)
        {
            _logger.LogError("System/TableLayout/GenerateTableLayout error {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
        return Json(ApiResult.Ok());
    }

    /// <summary>
    /// Walks up the menu tree, adding a group permission row for mId and then each parent. It stops
    /// when either id is blank or a row already exists, so ancestors above an existing row are not
    /// visited. Example: leaf C under B under A, with no rows for the group, adds three rows: C
    /// with AllPermission, and B and A with AccessPermission.
    /// </summary>
    private async Task EnsureRolePermissionTask(string? mId, string? gId)
    {
        if (string.IsNullOrWhiteSpace(mId) || string.IsNullOrWhiteSpace(gId))
        {
            return;
        }

        if (await _db.SystemGroupPermissions.AnyAsync(f => f.LeftMenuId == mId && f.SystemGroupId == gId))
        {
            return;
        }
        // A missing menu throws a translated exception. Rows saved at lower levels of the
        // recursion remain, because each level saves by itself.
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == mId) ?? throw new Exception(_translate.TranslateFormat("error.msg.N_IsNotExists", "Menu"));
        var userId = User.GetUserId();
        var model = new SystemGroupPermission()
        {
            Id = Guid.CreateVersion7().ToString().ToUpper(),
            SystemCatalogId = _preference.SystemCatalogId,
            CreateTime = DateTimeOffset.Now,
            CreateUser = userId,
            LeftMenuId = mId,
            PageCode = menu.Code,
            Permission = menu.IsLeaf ? OperationPermission.AllPermission : OperationPermission.AccessPermission,
            SystemGroupId = gId
        };
        _db.SystemGroupPermissions.Add(model);
        // The save comes before the recursion, so the check at the parent level sees this row.
        await _db.SaveChangesAsync();
        if (!string.IsNullOrEmpty(menu.ParentMenuId))
        {
            await EnsureRolePermissionTask(menu.ParentMenuId, gId);
        }
    }

    /// <summary>
    /// Same walk as EnsureRolePermissionTask, but it writes user-level permission rows keyed by
    /// uId.
    /// </summary>
    private async Task EnsureUserPermissionTask(string? mId, string? uId)
    {
        if (string.IsNullOrWhiteSpace(mId) || string.IsNullOrWhiteSpace(uId))
        {
            return;
        }

        if (await _db.UserOpPermissions.AnyAsync(f => f.LeftMenuId == mId && f.UserId == uId))
        {
            return;
        }
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == mId) ?? throw new Exception(_translate.TranslateFormat("error.msg.N_IsNotExists", "Menu"));
        var userId = User.GetUserId();
        var model = new UserOpPermission()
        {
            Id = Guid.CreateVersion7().ToString().ToUpper(),
            SystemCatalogId = _preference.SystemCatalogId,
            CreateTime = DateTimeOffset.Now,
            CreateUser = userId,
            LeftMenuId = mId,
            PageCode = menu.Code,
            Permission =  menu.IsLeaf ? OperationPermission.AllPermission : OperationPermission.AccessPermission,
            UserId = uId
        };
        _db.UserOpPermissions.Add(model);
        await _db.SaveChangesAsync();
        // Recursion ends at a menu with no ParentMenuId, or at the first ancestor the user already
        // holds.
        if (!string.IsNullOrEmpty(menu.ParentMenuId))
        {
            await EnsureUserPermissionTask(menu.ParentMenuId, uId);
        }
    }
}
