/*
 * Handles edit requests for user menu-permission rows, and deletion is the only operation it
 * carries out. For each requested id it removes the matching UserOpPermissions row inside one
 * database transaction. It then calls ClearParentAssigned with that row's menu, the menu's parent
 * and the user. After all rows are done it commits and resets the menu service cache. Failures
 * inside the transaction are logged, rolled back and returned as a JSON failure, and any other
 * error becomes an ApiResult error with code 100.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evrerel.Menu;
using Evrerel.Models.API;
using Evrerel.Services;
using Evrerel.Store;
using ClaimTypes = System.Security.Claims.ClaimTypes;

namespace Evrerel.Api.Controllers;

/// <summary>
/// 系统管理 API
/// </summary>
public partial class SystemController : BaseController
{
    #region Menu

    public async Task<IActionResult> EditMenu(EditableRequestModel<Evrerel.Api.Models.MenuUserEditModel> model)
    {
        try
        {
            var data = model.Data;
            var operation = model.Operation;
            // A "del" request needs no Data. Any other operation goes to the not-supported branch
            // only when Data is present; otherwise it falls through to an Ok result.
            if (operation == "del" || data != null)
            {
                switch (operation)
                {
                    case "del":
                    {
                        // The permission check runs before any database work, so a forbidden
                        // delete leaves nothing open.
                        if (!Permission.CanDelete)
                        {
                            return Forbid();
                        }

                        // An unreadable or empty id list deletes nothing but still ends in the Ok
                        // result below.
                        if (model.TryGetIdList(out var idList))
                        {
                            if (idList.Count > 0)
                            {
                                var transaction = await this._db.Database.BeginTransactionAsync();
                                try
                                {
                                    try
                                    {
                                        foreach (var id in idList)
                                        {
                                            // Unknown ids are skipped. A duplicate id finds
                                            // nothing the second time because the first removal is
                                            // already saved.
                                            var delObj = this._db.UserOpPermissions.FirstOrDefault(f => f.Id == id);
                                            if (delObj is not null)
                                            {
                                                // Both keys are read before Remove because they are
                                                // still needed after the row is gone.
                                                var menuId = delObj.LeftMenuId;
                                                var userId = delObj.UserId;
                                                this._db.Remove(delObj);
                                                // Saving per row inside the open transaction lets
                                                // ClearParentAssigned see the removal while the rollback still
                                                // covers every row.
                                                await this._db.SaveChangesAsync();

                                                var menu = await this._db.Menus
                                                    .FirstOrDefaultAsync(f => f.Id == menuId);
                                                // If the menu no longer exists, no parent cleanup
                                                // happens for that row.
                                                if (menu is not null)
                                                {
                                                    await ClearParentAssigned(menu.Id, menu.ParentMenuId, userId);
                                                }
                                            }
                                        }

                                        // The commit happens once, after every id is processed.
                                        // The cache is reset only after it, so a failed batch
                                        // leaves the cache as it was.
                                        await transaction.CommitAsync();

                                        this._menuService.ResetCache();
                                    }
                                    catch (Exception err)
                                    {
                                        this._logger.LogError("System/EditMenuUser/Del error {err}", err);

                                        // The rollback undoes every per-row save made earlier in
                                        // this batch.
                                        await transaction.RollbackAsync();

                                        // This failure returns a plain anonymous object rather
                                        // than an ApiResult, and the outer handler does not see
                                        // it.
                                        return Json(new { success = false, message = err.GetBaseException().Message });
                                    }
                                }
                                finally
                                {
                                    // This runs even after the return in the catch above, so the
                                    // transaction is always disposed.
                                    if (transaction is not null)
                                    {
                                        await transaction.DisposeAsync();
                                    }
                                }
                            }
                        }

                        break;
                    }
                    default:
                        return Json(ApiResult.NotSupportOperation(this._translate.Translate(
                            "error.msg.NotSupportedOperation")));
                }
            }

            return Json(ApiResult.Ok());
        }
        catch (Exception err)
        {
            // This catches errors outside the transaction block, such as from reading the id list
            // or from BeginTransactionAsync.
            return Json(ApiResult.Error(err.GetBaseException().Message, 100));
        }
    }

    #endregion
}
