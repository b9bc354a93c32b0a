/*
 * Three POST actions handle edits for departments, department-user links and group permissions,
 * and they share one pattern. Each reads Data, Operation and Ids from the request model, returns
 * success early when Data is null for any operation other than "del", and then switches on the
 * operation string. Permission.CanEdit or CanDelete guards each branch, and Forbid is returned
 * when the permission is missing. Deletes run inside one database transaction that is rolled back,
 * logged and reported on failure. Departments are disabled rather than removed; links and group
 * permissions are physically removed, and removing permissions also resets the menu cache.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Evrerel;
using Evrerel.Store.System;

namespace Evrerel.Api.Controllers
{
    public partial class SystemController : BaseController
    {

        /// <summary>
        /// 编辑部门
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditDepartment([FromBody] EditableRequestModel<Department> model)
        {
            var param = model.Data;
            var operation = model.Operation;
            var operationIds = model.Ids;
            try
            {
                // Deletes may carry only Ids, so a null Data is tolerated just for "del". Any
                // other operation with null Data, including an unsupported one, returns Ok here
                // before reaching the default branch.
                if (operation != "del" && param == null)
                {
                    return Json(ApiResult.Ok());
                }
                switch (operation)
                {
                    case "edit":
                        if (Permission.CanEdit)
                        {
                            // Code must be present, but it is only validated and never copied onto
                            // the stored row below, so an existing department's Code is not
                            // changed by an edit.
                            if (string.IsNullOrWhiteSpace(param.Code))
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.TranslateFormat("error.msg.N_CannotEmpty", "Code")));
                            }
                            if (string.IsNullOrWhiteSpace(param.Name))
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.TranslateFormat("error.msg.N_CannotEmpty", "Name")));
                            }
                            // Only existing rows are updated. When Id is empty, no lookup or save
                            // happens and the method falls through to the final Ok result.
                            if (!string.IsNullOrEmpty(param.Id))
                            {
                                var dbValue = await _db.Departments.FirstOrDefaultAsync(f => f.Id == param.Id);
                                if (dbValue != null)
                                {
                                    dbValue.Name = param.Name;
                                    dbValue.DepartmentType = param.DepartmentType;
                                    dbValue.Enabled = param.Enabled;
                                    // The row-version check runs after the fields are assigned and
                                    // before SaveChangesAsync. Any exception it raises reaches the
                                    // outer catch, so nothing is saved and an error result is
                                    // returned.
                                    model.CheckRowVersion(dbValue);
                                    await _db.SaveChangesAsync();
                                }
                                else
                                {
                                    return BadRequest(ApiResult.ParameterError(_translate.TranslateFormat("error.msg.N_IsNotExist", "Department")));
                                }
                            }
                        }
                        else
                        {
                            return Forbid();
                        }
                        break;
                    case "del":
                        if (Permission.CanDelete)
                        {
                            // The request needs either Data or a non-empty Ids string to proceed,
                            // but the ids actually processed come only from TryGetIdList. If that
                            // yields no ids, nothing is changed and Ok is returned.
                            if (param != null || !string.IsNullOrEmpty(operationIds))
                            {
                                if (model.TryGetIdList(out var ids) && ids.Count > 0)
                                {
                                    // 显示指定删除
                                    await using var tran = await _db.Database.BeginTransactionAsync();
                                    try
                                    {
                                        foreach (var id in ids)
                                        {

                                            // Each id is looked up and saved separately, but all
                                            // saves share the one transaction. A failure on the
                                            // third id therefore also undoes the first two rows
                                            // that were already disabled.
                                            var dbValue = _db.Departments.FirstOrDefault(f => f.Id == id);
                                            if (dbValue != null)
                                            {
                                                // 设为禁用删除，安全性更高
                                                dbValue.Enabled = false;
                                                // This is a soft delete: the row stays in the table,
                                                // and stamping the time and user records who
                                                // disabled it. The edit branch can set Enabled back
                                                // to true.
                                                dbValue.UpdateTime = DateTimeOffset.Now;
                                                dbValue.UpdateUser = User.GetUserId();
                                                await _db.SaveChangesAsync();
                                            }
                                        }
                                        // The transaction is committed only after every id has
                                        // been processed. Ids with no matching department are
                                        // skipped without any error.
                                        tran.Commit();
                                    }
                                    catch (Exception err)
                                    {
                                        _logger.LogError("System/EditDepartment/Del error {err}", err);
                                        await tran.RollbackAsync();
                                        // Failures inside the delete return HTTP 400 with the
                                        // innermost exception message. After rollback, no
                                        // department from this request remains disabled.
                                        return BadRequest(ApiResult.Error(err.GetBaseException().Message));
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
                        return BadRequest(ApiResult.NotSupportOperation(_translate.Translate("NotSupportedOperation")));
                }
            }
            catch (Exception err)
            {
                // Failures outside the delete transaction, such as in the edit path, are reported
                // in a normal Json result rather than a 400 response.
                return Json(ApiResult.Error(err.GetBaseException().Message));
            }
            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// 删除部门与用户关系
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditDepartmentUser([FromBody] EditableRequestModel<DepartmentUser> model)
        {
            var param = model.Data;
            var operation = model.Operation;
            try
            {
                if (operation != "del" && param == null)
                {
                    return Json(ApiResult.Ok());
                }
                switch (operation)
                {
                    case "del":
                        if (Permission.CanDelete)
                        {
                            // 指定ID列表
                            if (model.TryGetIdList(out var ids) && ids.Count > 0)
                            {
                                // All removals are tracked first and then written by a single
                                // SaveChangesAsync, so the whole list of links is deleted together
                                // or not at all.
                                using var tran = _db.Database.BeginTransaction();
                                try
                                {
                                    foreach (var id in ids)
                                    {
                                        var dbValue = _db.DepartmentUsers.FirstOrDefault(f => f.Id == id);
                                        if (dbValue != null)
                                        {
                                            // Unlike departments, the link row is physically
                                            // removed rather than disabled.
                                            _db.Remove(dbValue);
                                        }

                                    }
                                    await _db.SaveChangesAsync();
                                    tran.Commit();
                                }
                                catch (Exception err)
                                {
                                    _logger.LogError("System/EditDepartmentUser/Del error {err}", err);
                                    tran.Rollback();
                                    return BadRequest(ApiResult.Error(err.GetBaseException().Message));
                                }
                            }
                        }
                        else
                        {
                            return Forbid();
                        }
                        break;
                    default:
                        return BadRequest(ApiResult.NotSupportOperation(_translate.Translate("NotSupportedOperation")));
                }
            }
            catch (Exception err)
            {
                // In this action, outer failures respond with HTTP 400, whereas the department
                // action returns them as Json.
                return BadRequest(ApiResult.Error(err.GetBaseException().Message));
            }
            return Json(ApiResult.Ok());
        }

        /// <summary>
        /// 删除用户组权限
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> EditGroupPermission([FromBody] EditableRequestModel<SystemGroupPermission> model)
        {
            var param = model.Data;
            var operation = model.Operation;
            try
            {
                if (operation != "del" && param == null)
                {
                    return Json(ApiResult.Ok());
                }
                switch (operation)
                {
                    case "del":
                        if (Permission.CanDelete)
                        {
                            // Without a usable id list, the request does nothing and still returns
                            // Ok.
                            if (model.TryGetIdList(out var ids) && ids.Count > 0)
                            {
                                using var tran = _db.Database.BeginTransaction();
                                try
                                {
                                    // 显示指定的ID删除
                                    foreach (var id in ids)
                                    {
                                        // Ids that match no permission row are skipped silently,
                                        // as in the other delete branches.
                                        var dbValue = _db.SystemGroupPermissions.FirstOrDefault(f => f.Id == id);
                                        if (dbValue != null)
                                        {
                                            _db.SystemGroupPermissions.Remove(dbValue);
                                        }

                                    }
                                    await _db.SaveChangesAsync();
                                    tran.Commit();
                                    // The menu cache is reset only after the commit succeeds, so
                                    // cached menus stop reflecting the removed group permissions.
                                    _menuService.ResetCache();
                                }
                                catch (Exception err)
                                {
                                    _logger.LogError("System/EditGroupPermission/Del error {err}", err);
                                    tran.Rollback();
                                    // Errors here return an anonymous object with success set to
                                    // false and the message, not an ApiResult, and they are sent
                                    // as a normal Json response rather than a 400.
                                    return Json(new { success = false, message = err.GetBaseException().Message });
                                }
                            }
                        }
                        else
                        {
                            return Forbid();
                        }
                        break;
                    default:
                        // Unsupported operations here are returned as Json rather than BadRequest,
                        // and they use a different translation key from the other two actions.
                        return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            }
            catch (Exception err)
            {
                return Json(ApiResult.Error(err.GetBaseException().Message));
            }
            return Json(ApiResult.Ok());
        }
    }
}
