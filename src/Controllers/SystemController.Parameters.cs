/*
 * Serves the system parameter screen: a read query with filter, sort and paging, and one post
 * endpoint that adds, edits or deletes parameter rows. ParameterQuery builds a query that runs
 * later, and GetParameterList executes it page by page through ToVxeApiResultAsync. EditParameter
 * chooses its branch from the Operation string. Each read and each edit or delete lookup is
 * limited to _preference.SystemCatalogId, so rows of another catalog are never returned or
 * changed. Deleting a parameter also removes the UserHabits rows that point to it, inside one
 * transaction.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Dynamic.Core;
using System.Text.Json;
using Evrerel.VxeGrid;


namespace Evrerel.Api.Controllers;

public partial class SystemController : BaseController
{
    /// <summary>
    /// Only builds the query and does not execute it; the caller runs it, so any bad filter or sort
    /// surfaces in the caller's try block.
    /// </summary>
    private IQueryable ParameterQuery(VxeQuery model)
    {
        var filter = model.Filters;
        var sort = model.Sorts;

        var systemId = _preference.SystemCatalogId;
        // The join into pt2 followed by DefaultIfEmpty is a left join, so a parameter whose
        // ParameterType has no matching type row is still listed, with an empty ParameterTypeName.
        // AsNoTracking is used because these rows are only read.
        var result =
            from s in _db.SystemParameters.AsNoTracking().Where(f => f.SystemCatalogId == systemId)
            join pt1 in _db.SystemParameterTypes.AsNoTracking()
                on s.ParameterType equals pt1.ParameterType into pt2
            from pt in pt2.DefaultIfEmpty()
            select new
            {
                // Filter fields and sort strings must use these projected names, for example
                // CreateTimeLocal rather than CreateTime, because they are applied after the
                // projection.
                s.Id,
                s.Code,
                CreateTimeLocal = s.CreateTime,
                s.CreateUser,
                s.DefaultValue,
                s.Enabled,
                s.Memo,
                s.Name,
                s.OrderNumber,
                s.ParameterType,
                ParameterTypeName = pt == null ? "" : pt.Description,
                s.SystemCatalogId,
                UpdateTimeLocal = s.UpdateTime,
                s.UpdateUser,
                s.Value,
                s.RowVersion
            };
        // 动态添加参数
        if (!string.IsNullOrWhiteSpace(filter))
        {
            // Invalid JSON throws here and reaches the caller's catch. The JSON literal null gives
            // a null filter.
            VxeFilter? f = JsonSerializer.Deserialize<VxeFilter>(filter);
            result = result.Where(f);
        }

        //动态添加排序功能
        string sortString = string.IsNullOrWhiteSpace(sort) ? "ParameterType,OrderNumber" : sort;
#pragma warning disable CA1305 // 指定 IFormatProvider
        // The sort is a Dynamic LINQ ordering string. With no sort, "ParameterType,OrderNumber"
        // orders by type and then by order number within each type. A client value such as "Name
        // desc" sorts descending, and a name that is not in the projection throws.
        result = result.OrderBy(sortString);
#pragma warning restore CA1305 // 指定 IFormatProvider
        return result;
    }

    [HttpPost]
    [Permission(ActionName = "Parameter")]
    public async Task<IActionResult> GetParameterList(VxePagerQuery model)
    {
        // Without read permission the call still succeeds with a bare ApiResult.Ok() and no query
        // data, instead of returning a forbidden status.
        if (Permission.CanRead)
        {
            try
            {
                // Paging values come from the same model, and any filter, sort or database error
                // is logged and returned as BadRequest.
                var result = await ParameterQuery(model).ToVxeApiResultAsync(model);
                return Json(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, nameof(GetParameterList));
                return BadRequest(ApiResult.Error(ex.Message));
            }
        }
        else
        {
            return Json(ApiResult.Ok());
        }
    }

    /// <summary>
    /// 增加编辑 参数表
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "Parameter")]
    public async Task<IActionResult> EditParameter(EditableRequestModel<SystemParameter> model)
    {
        try
        {
            var param = model.Data;
            var oper = model.Operation;
            var rowid = model.Ids;
            // This reduces to param != null or oper == "del". A request without Data and with any
            // other operation skips the switch and reaches the final Ok.
            if ((param != null && oper != "del") || oper == "del")
            {
                switch (oper)
                {
                    case "edit":
                        if (!Permission.CanEdit)
                        {
                            return Forbid();
                        }
                        // The guard above ensures param is not null in this branch.
                        if (string.IsNullOrWhiteSpace(param!.Code))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.CodeCanNotBeNull")));
                        }
                        if (string.IsNullOrWhiteSpace(param.Name))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterNameCanNotBeNull")));
                        }
                        if (string.IsNullOrWhiteSpace(param.ParameterType))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterTypeCanNotBeNull")));
                        }

                        // An edit whose Id is empty skips this block, reaches the break and
                        // returns the final Ok without saving.
                        if (!string.IsNullOrEmpty(param.Id))
                        {
                            var catalogId = _preference.SystemCatalogId;
                            // Because the lookup is scoped to the current catalog, an Id that
                            // belongs to another catalog gives NotFindInDatabase.
                            var original = _db.SystemParameters.FirstOrDefault(f => f.Id == param.Id && f.SystemCatalogId == catalogId);
                            if (original != null)
                            {
                                //参数修改时,SystemCatalogId不能改变
                                param.SystemCatalogId = original.SystemCatalogId;
                                // SetValues below copies every property from param onto the stored
                                // row, so the audit fields are first restored from the stored row.
                                // Without this, client values for CreateTime and CreateUser would
                                // overwrite them.
                                param.CreateTime = original.CreateTime;
                                param.CreateUser = original.CreateUser;
                                param.UpdateTime = DateTimeOffset.Now;
                                param.UpdateUser = User.GetUserId();
                                // Runs before SetValues, while original still holds the stored
                                // values.
                                model.CheckRowVersion(original);
                                _db.Entry(original).CurrentValues.SetValues(param);
                                await _db.SaveChangesAsync();
                                return Json(ApiResult.Ok());
                            }
                            else
                            {
                                return BadRequest(ApiResult.Error(_translate.Translate("error.msg.NotFindInDatabase")));
                            }
                        }
                        break;
                    case "add":
                        if (!Permission.CanAdd)
                        {
                            return Forbid();
                        }
                        if (string.IsNullOrWhiteSpace(param!.Code))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.CodeCanNotBeNull")));
                        }
                        if (string.IsNullOrWhiteSpace(param.Name))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterNameCanNotBeNull")));
                        }
                        if (string.IsNullOrWhiteSpace(param.ParameterType))
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterTypeCanNotBeNull")));
                        }
                        if (param != null)
                        {
                            if (string.IsNullOrWhiteSpace(param.Id))
                            {
                                // An Id sent by the client is kept. Otherwise a version 7 GUID is
                                // used, which is ordered by creation time.
                                param.Id = Guid.CreateVersion7().ToString();
                            }
                            // The catalog always comes from the preference, and any value sent by
                            // the client is replaced.
                            param.SystemCatalogId = _preference.SystemCatalogId;
                            param.CreateTime = DateTimeOffset.Now;
                            param.CreateUser = User.GetUserId();
                            _db.SystemParameters.Add(param);
                            await _db.SaveChangesAsync();
                            return Json(ApiResult.Ok());
                        }
                        else
                        {
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterIsNull")));
                        }
                    case "del":
                        if (!Permission.CanDelete)
                        {
                            return Forbid();
                        }

                        if (param != null || !string.IsNullOrEmpty(rowid))
                        {
                            List<string> delIds = new List<string>();
                            if (!string.IsNullOrEmpty(rowid))
                            {
                                // Ids are a comma-separated list; when both Ids and Data are
                                // given, a non-empty Ids wins and Data.Id is ignored.
                                string[] ids = rowid.Split(',');
                                delIds.AddRange(ids);
                            }
                            else if (param != null)
                            {
                                if (!string.IsNullOrEmpty(param.Id))
                                {
                                    delIds.Add(param.Id);
                                }
                            }
                            if (delIds.Count > 0)
                            {
                                var catalogId = _preference.SystemCatalogId;
                                // The transaction makes the habit and parameter removals for all
                                // ids commit or roll back together.
                                using var dbTransaction = _db.Database.BeginTransaction();
                                try
                                {
                                    foreach (var id in delIds)
                                    {
                                        // Ids that are missing or belong to another catalog are
                                        // skipped without error.
                                        var delObj = _db.SystemParameters.FirstOrDefault(f => f.Id == id && f.SystemCatalogId == catalogId);
                                        if (delObj != null)
                                        {
                                            // Habits that point to this parameter are removed in
                                            // the same save as the parameter.
                                            var uhs = _db.UserHabits.Where(f => f.SystemParameterId == id);
                                            if (uhs.Count() > 0)
                                            {
                                                _db.UserHabits.RemoveRange(uhs);
                                            }
                                            _db.SystemParameters.Remove(delObj);
                                        }

                                    }
                                    // A single SaveChanges call writes the removals for every id
                                    // at once.
                                    await _db.SaveChangesAsync();
                                    dbTransaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    // On failure the log entry is written, the whole batch is
                                    // rolled back and the innermost exception message is returned.
                                    _logger.LogError("System/EditParameter/Del error {0}", ex);
                                    dbTransaction.Rollback();
                                    return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                                }
                            }
                        }
                        // Falls through to Ok even when no id matched a row.
                        break;
                    default:
                        // An unknown operation is answered as JSON with NotSupportOperation, not
                        // with a BadRequest status.
                        return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }

            }
            return Json(ApiResult.Ok());
        }
        catch (Exception ex)
        {
            // Errors from the edit and add paths, including a failing CheckRowVersion or
            // SaveChanges, are returned here with the innermost message and are not logged, unlike
            // the delete path.
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }
}
