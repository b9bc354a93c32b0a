/*
 * Handles admin posts that change system users, their group memberships and their per-user
 * operation permissions. Each action reads an EditableRequestModel, branches on its Operation
 * string, checks the matching Permission flag and answers Forbid when that flag is false, then
 * works through the _db context. Deletes get their ids from TryGetIdList, remove the matching rows
 * inside one transaction and save once, so a batch is written whole or not at all. Changes to
 * group membership or per-user permissions are followed by _menuService.ResetCache, so cached
 * menus are rebuilt from the new rows.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evrerel.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Evrerel.Api.Controllers
{
    public partial class SystemController : BaseController
    {
        /// <summary>
        /// Updates or deletes users. Only "edit" saves data here. Any other non-delete operation
        /// that has Data is answered as unsupported, and a non-delete request without Data falls
        /// through to Ok without touching the database.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditUser(
            EditableRequestModel<SystemUser> model)
        {
            try
            {
                var param = model.Data;
                var operation = model.Operation;
                var ids = model.Ids;

                if (operation != "del" && param != null)
                {
                    // An edit without CanEdit is answered Forbid before any field is validated.
                    if (operation == "edit" && Permission.CanEdit)
                    {
                        // Email is only checked for presence. The update below leaves the stored
                        // Email as it is.
                        if (string.IsNullOrWhiteSpace(param.Email))
                        {
                            return BadRequest(ApiResult.ParameterError(
                                _translate.TranslateFormat("error.msg.N_CannotEmpty", "Email")));
                        }

                        if (string.IsNullOrWhiteSpace(param.UserName))
                        {
                            return BadRequest(ApiResult.ParameterError(
                                _translate.TranslateFormat("error.msg.N_CannotEmpty", "UserName")));
                        }

                        // With no Id nothing is created or updated, yet the request still ends in
                        // Ok.
                        if (!string.IsNullOrEmpty(param.Id))
                        {
                            var user = await _db.Users.FirstOrDefaultAsync(f => f.Id == param.Id);
                            if (user != null)
                            {
                                user.UserName = param.UserName;
                                user.Enabled = param.Enabled;
                                user.PhoneNumber = param.PhoneNumber;
                                user.Country = param.Country;
                                user.Office = param.Office;
                                user.LastName = param.LastName;
                                user.FirstName = param.FirstName;
                                user.Title = param.Title;
                                user.ManageLevel = param.ManageLevel;
                                // An enabled user keeps no delegate. When Enabled is true the
                                // field is cleared to null, and only a disabled user takes the
                                // posted DelegateUserId.
                                user.DelegateUserId = param.Enabled ? null : param.DelegateUserId;
                                user.ReportTo = param.ReportTo;

                                await _db.SaveChangesAsync();
                            }
                            else
                            {
                                return BadRequest(ApiResult.ParameterError(
                                    _translate.TranslateFormat("error.msg.N_IsNotExist", "User")));
                            }
                        }
                    }
                    else if (operation == "edit")
                    {
                        return Forbid();
                    }
                    else
                    {
                        return BadRequest(
                            ApiResult.NotSupportOperation(_translate.Translate("NotSupportedOperation")));
                    }
                }
                else if (operation == "del" && Permission.CanDelete)
                {
                    // A delete needs either Data or a non-empty Ids string. If TryGetIdList fails
                    // or yields no ids, the request still ends in Ok with nothing deleted.
                    if (param != null || !string.IsNullOrEmpty(ids))
                    {
                        if (model.TryGetIdList(out var idList))
                        {
                            if (idList.Count > 0)
                            {
                                // await using disposes the transaction on every exit, so an early
                                // return from the loop leaves it uncommitted and it is rolled
                                // back.
                                await using var tran = await _db.Database.BeginTransactionAsync();
                                try
                                {
                                    foreach (var id in idList)
                                    {
                                        // Ids with no matching user are skipped silently.
                                        var delObj = _db.Users.FirstOrDefault(f => f.Id == id);
                                        if (delObj != null)
                                        {
                                            // A user who is still in a group or holds per-user
                                            // permissions blocks the whole batch. The return comes
                                            // before SaveChangesAsync, so none of the removals
                                            // staged for earlier ids are written. For ids [u1, u2]
                                            // where u2 has a group row, u1 is not deleted either.
                                            if (_db.SystemGroupUsers.Any(f => f.SystemUserId == delObj.Id))
                                            {
                                                return BadRequest(
                                                    ApiResult.Error(
                                                        _translate.TranslateFormat(
                                                            "error.msg.User_N_HasGroupPermissions",
                                                            delObj.DisplayName), 100));
                                            }

                                            if (_db.UserOpPermissions.Any(f => f.UserId == delObj.Id))
                                            {
                                                return BadRequest(
                                                    ApiResult.Error(
                                                        _translate.TranslateFormat(
                                                            "error.msg.User_N_HasMenuPermissions",
                                                            delObj.DisplayName), 100));
                                            }

                                            _db.Users.Remove(delObj);
                                        }
                                    }

                                    // One save after the loop makes the deletes all-or-nothing,
                                    // and the transaction commits only after that save succeeds.
                                    await _db.SaveChangesAsync();
                                    tran.Commit();
                                }
                                catch (Exception e)
                                {
                                    _logger.LogError("System/EditUser/Del error {err}", e);
                                    await tran.RollbackAsync();
                                    // Database errors come back as 400 with the innermost
                                    // exception's message and code 100.
                                    return BadRequest(ApiResult.Error(e.GetBaseException().Message, 100));
                                }
                            }
                        }
                    }
                }
                else if (operation == "del")
                {
                    return Forbid();
                }
            }
            catch (Exception ex)
            {
                // Errors outside the delete transaction are reported in a Json body, which is sent
                // with status 200 rather than 400.
                return Json(ApiResult.Error(ex.GetBaseException().Message, 100));
            }

            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// Adds a user to groups or removes membership rows. Delete ids here are SystemGroupUser
        /// row ids, not user or group ids.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditUserGroup(
            EditableRequestModel<UserGroupEditModel> model)
        {
            try
            {
                var param = model.Data;
                var operation = model.Operation;

                // A non-delete request with null Data falls through to Ok.
                if (operation != "del" && param != null)
                {
                    if (operation == "add" && Permission.CanAdd)
                    {
                        // AddGroupBatch4User returns its own result, so an add never reaches the
                        // Ok at the end.
                        return await AddGroupBatch4User(param.UserId, param.GroupIds);
                    }
                    else if (operation == "add")
                    {
                        return Forbid();
                    }
                    else
                    {
                        return BadRequest(
                            ApiResult.NotSupportOperation(_translate.Translate("NotSupportedOperation")));
                    }
                }
                else if (operation == "del" && Permission.CanDelete)
                {
                    if (model.TryGetIdList(out var idList))
                    {
                        if (idList.Count > 0)
                        {
                            // Unlike EditUser, no check blocks this delete, and ids without a row
                            // are skipped.
                            using var tran = _db.Database.BeginTransaction();
                            try
                            {
                                foreach (var id in idList)
                                {
                                    var obj = _db.SystemGroupUsers.FirstOrDefault(f => f.Id == id);
                                    if (obj != null)
                                    {
                                        _db.SystemGroupUsers.Remove(obj);
                                    }
                                }

                                await _db.SaveChangesAsync();
                                tran.Commit();
                                // The menu cache is reset only after commit, so a rolled-back
                                // delete leaves it as it is.
                                _menuService.ResetCache();
                            }
                            catch (Exception e)
                            {
                                _logger.LogError("System/EditUserGroup/Del error {err}", e);
                                tran.Rollback();
                                return BadRequest(ApiResult.Error(e.GetBaseException().Message, 100));
                            }
                        }
                    }
                }
                else if (operation == "del")
                {
                    return Forbid();
                }
            }
            catch (Exception ex)
            {
                // Here the outer catch answers 400, while EditUser and EditUserUserPermission
                // answer Json with status 200.
                return BadRequest(ApiResult.Error(ex.GetBaseException().Message, 100));
            }

            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// Adds the user to each of the groups that it is not yet in.
        /// </summary>
        private async Task<IActionResult> AddGroupBatch4User(string userId, List<string> groupIds)
        {
            // Only the user id's presence is checked. Group ids are not looked up here, so an
            // unknown one is passed to the save as it is.
            if (string.IsNullOrWhiteSpace(userId))
            {
                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.UserIdCannotEmpty")));
            }
            if (groupIds == null || groupIds.Count == 0)
            {
                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.GroupIdCannotEmpty")));
            }
            // Loads the group ids the user already holds so that existing memberships are not
            // added twice.
            var groups = await _db.SystemGroupUsers.Where(f => f.SystemUserId == userId).Select(s => s.SystemGroupId).ToListAsync();
            // Example: groupIds [g1, g2, g2] with existing [g1] adds one row, for g2. If every id
            // already exists, no rows are added, and the save and cache reset still run.
            foreach (var groupId in groupIds.Distinct().Except(groups))
            {
                // CreateUser comes from the caller's claims through User.GetUserId, and CreateTime
                // from the server's local clock and offset.
                _db.SystemGroupUsers.Add(new SystemGroupUser
                {
                    SystemUserId = userId,
                    SystemGroupId = groupId,
                    CreateTime = DateTimeOffset.Now,
                    CreateUser = User.GetUserId()
                });
            }
            // No explicit transaction is used. The single SaveChangesAsync writes all new rows
            // together.
            await _db.SaveChangesAsync();
            // Group membership decides the user's menus, as on delete.
            _menuService.ResetCache();
            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// Grants or removes per-user operation permissions, with the same add and delete structure
        /// as EditUserGroup. Delete ids are UserOpPermission row ids.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditUserUserPermission(
            EditableRequestModel<UserOpPermission> model)
        {
            try
            {
                var param = model.Data;
                var operation = model.Operation;

                // A non-delete request with null Data falls through to Ok, as in the other
                // actions.
                if (operation != "del" && param != null)
                {
                    if (operation == "add" && Permission.CanAdd)
                    {
                        // The posted model is passed on: its userId and menuIds keys are read from
                        // the same body.
                        return await AddUserUserPermission(model);
                    }
                    else if (operation == "add")
                    {
                        return Forbid();
                    }
                    else
                    {
                        return BadRequest(
                            ApiResult.NotSupportOperation(_translate.Translate("NotSupportedOperation")));
                    }
                }
                else if (operation == "del" && Permission.CanDelete)
                {
                    if (model.TryGetIdList(out var idList))
                    {
                        if (idList.Count > 0)
                        {
                            using var tran = _db.Database.BeginTransaction();
                            try
                            {
                                foreach (var id in idList)
                                {
                                    // Missing rows are skipped, so unknown ids do not fail the
                                    // request.
                                    var obj = _db.UserOpPermissions.FirstOrDefault(f => f.Id == id);
                                    if (obj != null)
                                    {
                                        _db.UserOpPermissions.Remove(obj);
                                    }
                                }

                                await _db.SaveChangesAsync();
                                tran.Commit();
                                // Reset after commit, matching the group delete.
                                _menuService.ResetCache();
                            }
                            catch (Exception e)
                            {
                                _logger.LogError("System/EditUserUserPermission/Del error {err}", e);
                                tran.Rollback();
                                // As in the other deletes, a failed save or commit is rolled back
                                // and reported as 400 with code 100.
                                return BadRequest(ApiResult.Error(e.GetBaseException().Message, 100));
                            }
                        }
                    }
                }
                else if (operation == "del")
                {
                    return Forbid();
                }
            }
            catch (Exception ex)
            {
                // Errors outside the transaction come back as Json with status 200, as in
                // EditUser.
                return Json(ApiResult.Error(ex.GetBaseException().Message, 100));
            }

            return Json(ApiResult.Ok());
        }
    }
}
