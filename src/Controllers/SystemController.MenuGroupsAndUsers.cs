/*
 * Handles edit requests that remove users from groups, grant or revoke menu access for groups, and
 * revoke per-user menu permissions, all through the shared `_db` context. Each handler reads
 * `Operation` and `Data` from an `EditableRequestModel`, checks the matching `Permission` flag and
 * runs its writes inside one database transaction. Menu-permission deletions save each removal
 * before handing the menu and its parent to a cleanup helper. `_menuService.ResetCache()` runs
 * only after a commit succeeds. Empty or unreadable id lists fall through to the success response
 * without touching the database.
 */
using System.Linq.Dynamic.Core;
using Microsoft.EntityFrameworkCore;
using Evrerel.ImportExport;
using Evrerel.Api.Models;
using Evrerel.EF.Core.Stores;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Evrerel.Api.Controllers
{
    public partial class SystemController : BaseController
    {
      
        /// <summary>
        /// Supports only the "del" operation: removes the group-user links whose ids are in the
        /// request. Any other operation that carries Data gets a BadRequest.
        /// </summary>
        public async Task<IActionResult> EditGroupUser(EditableRequestModel<SystemGroupUser> model)
        {
            try
            {
                var data = model.Data;
                var operation = model.Operation;

                // Enters for "del" with or without Data, and for other operations only when Data
                // is present. A non-"del" request with null Data skips the switch and returns Ok.
                if (operation != "del" && data != null || operation == "del")
                {
                    switch (operation)
                    {
                        case "del":
                            if (Permission.CanDelete)
                            {
                                if (model.TryGetIdList(out var idArr))
                                {
                                    if (idArr.Count>0)
                                    {
                                        // One transaction wraps every removal in the list, so a
                                        // failure on any id leaves all links in place.
                                        using var trans = _db.Database.BeginTransaction();
                                        try
                                        {
                                            foreach (var id in idArr)
                                            {
                                                var obj = _db.SystemGroupUsers.FirstOrDefault(f => f.Id == id);
                                                if (obj != null)
                                                {
                                                    // The current user id is written to the tracked
                                                    // entity before Remove, so it is on the entity when
                                                    // SaveChangesAsync processes the deletion.
                                                    obj.UpdateUser = User.GetUserId();
                                                    _db.SystemGroupUsers.Remove(obj);
                                                }
                                            }
                                            // A single save after the loop sends every removal
                                            // together. Ids with no matching row are skipped, so
                                            // ["7","9"] with no row for 7 removes only 9 and still
                                            // returns Ok.
                                            await _db.SaveChangesAsync();
                                            trans.Commit();

                                            // The cache is reset only after the commit, so a
                                            // rolled-back delete leaves the cached menus as they
                                            // were.
                                            _menuService.ResetCache();
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError("System/EditGroupUser/Del {err}", ex);
                                            trans.Rollback();
                                            // Errors inside the transaction produce a BadRequest.
                                            // Errors outside it are caught by the outer handler,
                                            // which returns a JSON result with false and HTTP 200.
                                            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                return Forbid();
                            }
                            break;
                        default:
                            return BadRequest(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                    }
                }

                return Json(ApiResult.Ok());
            }
            catch (Exception err)
            {
                return Json(new AjaxResult<bool, string>(false, err.GetBaseException().Message));
            }
        }
        
        /// <summary>
        /// Handles "add", which grants one menu to several groups, and "del", which revokes group
        /// menu permissions by id and then clears that group's assignment from the parent menu.
        /// </summary>
        public async Task<IActionResult> EditMenuGroup(EditableRequestModel<Api.Models.MenuGroupEditModel> model)
        {
            try
            {
                var data = model.Data;
                var operation = model.Operation;

                if (operation != "del" && data != null || operation == "del")
                {
                    switch (operation)
                    {
                        case "add":
                            {
                                if (Permission.CanAdd)
                                {
                                    // Both MenuId and GroupIds come from Data, which the guard
                                    // above has made non-null for "add".
                                    return await AddGroup4MenuBatch(data.MenuId, data.GroupIds);
                                }
                                else
                                {
                                    return Forbid();
                                }
                            }
                        case "del":
                            {
                                if (Permission.CanDelete)
                                {
                                    if (model.TryGetIdList(out var idArr))
                                    {
                                        if (idArr.Count>0)
                                        {
                                            // The async transaction is disposed at the end of this
                                            // block, so a commit or rollback has to happen before
                                            // leaving it.
                                            await using var trans = await _db.Database.BeginTransactionAsync();
                                            try
                                            {
                                                foreach (var id in idArr)
                                                {
                                                    var delObj = _db.SystemGroupPermissions.FirstOrDefault(f => f.Id == id);
                                                    if (delObj != null)
                                                    {
                                                        _db.SystemGroupPermissions.Remove(delObj);
                                                        // Saving inside the loop writes each removal within
                                                        // the transaction before the parent cleanup runs. A
                                                        // duplicate id therefore finds no row on its second
                                                        // pass and is skipped.
                                                        await _db.SaveChangesAsync();

                                                        var menu = await _db.Menus.Where(f => f.Id == delObj.LeftMenuId).FirstOrDefaultAsync();
                                                        // The menu is looked up through the deleted
                                                        // permission's LeftMenuId, and its id and
                                                        // ParentMenuId are passed with the group id to the
                                                        // cleanup helper.
                                                        await ClearGroupParentOpAssigned(menu.Id, menu.ParentMenuId, delObj.SystemGroupId);
                                                    }
                                                }

                                                // All per-id saves and parent cleanups stay pending
                                                // until this commit; a failure anywhere rolls them
                                                // back together.
                                                trans.Commit();

                                                _menuService.ResetCache();
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogError("System/EditMenuGroup/Del error {err}", ex);
                                                trans.Rollback();
                                                // Unlike EditGroupUser, failures here return a JSON
                                                // result with false rather than a BadRequest.
                                                return Json(new AjaxResult<bool, string>(false, ex.GetBaseException().Message));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    return Forbid();
                                }
                                break;
                            }
                        default:
                            // An unsupported operation returns a JSON NotSupportOperation result
                            // with HTTP 200.
                            return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                    }
                }

                return Json(ApiResult.Ok());
            }
            catch (Exception err)
            {
                return Json(ApiResult.Error(err.GetBaseException().Message));
            }
        }

        /// <summary>
        /// Grants the menu, and the ancestors each group lacks, to every group in one transaction.
        /// </summary>
        private async Task<IActionResult> AddGroup4MenuBatch(string menuId, List<string> groupIds)
        {
            // Both checks run before the transaction opens, so a bad request never starts one.
            if (string.IsNullOrWhiteSpace(menuId))
            {
                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.MenuIdCanNotBeNull")));
            }
            if (groupIds == null || groupIds.Count == 0)
            {
                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.GroupIdCannotEmpty")));
            }
            await using var trans = await _db.Database.BeginTransactionAsync();
            try
            {
                foreach (var groupId in groupIds)
                {
                    // Groups are processed one after another on the shared context. If any group
                    // throws, the whole batch is rolled back.
                    await EnsureRolePermissionTask(menuId, groupId);
                }
                await trans.CommitAsync();
                _menuService.ResetCache();
            }
            catch (Exception ex)
            {
                await trans.RollbackAsync();
                // The base exception message is returned, so the caller sees the innermost error
                // rather than any wrapper.
                return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
            }
            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// Revokes per-user menu permissions by id and, for each removed row, clears that user's
        /// assignment from the parent menu.
        /// </summary>
        public async Task<IActionResult> EditMenuUser(EditableRequestModel<Api.Models.MenuUserEditModel> model)
        {
            try
            {
                var data = model.Data;
                var operation = model.Operation;

                // The condition reduces to operation == "del", so every other operation, including
                // "add", goes to the else branch.
                if (operation == "del" && data == null || operation == "del")
                {
                    switch (operation)
                    {
                        case "add":
                            break;
                        case "del":
                            {
                                if (Permission.CanDelete)
                                {
                                    if (model.TryGetIdList(out var idArr))
                                    {
                                        if (idArr.Count > 0)
                                        {
                                            await using var trans = await _db.Database.BeginTransactionAsync();
                                            try
                                            {
                                                foreach (var id in idArr)
                                                {
                                                    // Each permission row carries the UserId and
                                                    // LeftMenuId used by the parent cleanup after the
                                                    // row is removed.
                                                    var delObj = _db.UserOpPermissions.FirstOrDefault(f => f.Id == id);
                                                    if (delObj != null)
                                                    {
                                                        _db.UserOpPermissions.Remove(delObj);
                                                        await _db.SaveChangesAsync();

                                                        var userId = delObj.UserId;

                                                        //同步菜单权限
                                                        var menu = await _db.Menus.Where(f => f.Id == delObj.LeftMenuId).FirstOrDefaultAsync();
                                                        // The cleanup gets the menu id, its parent id and
                                                        // the owning user. Because the save above comes
                                                        // first, it runs after this removal has been
                                                        // written.
                                                        await ClearParentAssigned(menu.Id, menu.ParentMenuId, userId);
                                                    }
                                                }

                                                // The commit makes every removal and parent cleanup
                                                // in the list permanent together. The cache reset
                                                // below follows only on success.
                                                await trans.CommitAsync();

                                                _menuService.ResetCache();
                                            }
                                            catch (Exception ex)
                                            {
                                                _logger.LogError("System/EditMenuGroup/Del error {err}", ex);
                                                await trans.RollbackAsync();
                                                return Json(new AjaxResult<bool, string>(false, ex.GetBaseException().Message));
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    return Forbid();
                                }
                                break;
                            }
                        default:
                            return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                    }
                }
                else
                {
                    // Returned as a JSON error with HTTP 200 for any operation other than "del".
                    return Json(ApiResult.Error("过程中出现错误，无法继续"));
                }

                return Json(ApiResult.Ok());
            }
            catch (Exception err)
            {
                // Failures outside the transaction, such as a bad id list, are reported as a JSON
                // error built from the base exception message.
                return Json(ApiResult.Error(err.GetBaseException().Message));
            }
        }
        

    }
}
