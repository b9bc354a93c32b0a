/*
 * Serves the system-settings screens for custom parameters and parameter types, and the license
 * endpoints. Each entity has three actions: a list read, an edit action and an export. The edit
 * action takes an Operation of "edit", "add" or "del" and checks the permission for that operation
 * inside its case. ParameterTypeQuery builds the filtered and sorted query that both the list and
 * the export for parameter types use, and IsPropertySort checks the sort text before it is
 * applied. The license actions get ILicenseService from the request services, and RequestLicense
 * also sends the hardware request id to the cloud client.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Authorization;
using System.Text.Json;
using Evrerel.Api;
using Evrerel.Api.Extensions;
using Evrerel.ImportExport;
using Evrerel.VxeGrid;
using Evrerel.Services.Cloud;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace Evrerel.Api.Controllers;

/// <summary>
/// 系统配置
/// </summary>
public partial class SystemController : BaseController
{
    #region CustomParameter
    /// <summary>
    /// 获取自定义参数列表
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "CustomParameter")]
    public async Task<IActionResult> GetCustomParameterList(VxePagerQuery model)
    {
        // Callers without read permission get an Ok result with null data, not a 403.
        if (Permission.CanRead)
        {
            try
            {
                // The query from ParameterQuery is handed to ToVxeApiResultAsync with the same
                // pager model, so paging and the response shape are decided there.
                var result = await ParameterQuery(model).ToVxeApiResultAsync(model);
                return Json(result);
            }
            catch (System.Exception e)
            {
                // The exception is logged here, and only its own Message, not the base
                // exception's, goes back to the client.
                _logger.LogError(e, nameof(GetCustomParameterList));
                return BadRequest(ApiResult.Error(e.Message));
            }
        }
        return Json(ApiResult.Ok(null));
    }

    /// <summary>
    /// 编辑自定义参数
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "CustomParameter")]
    public async Task<IActionResult> EditCustomParameter(EditableRequestModel<SystemParameter> model)
    {
        try
        {
            // Data can be null for a delete that names its rows through Ids alone.
            var param = model.Data;
            // For "edit" and "add", the request must carry Data. A request with neither Data nor
            // Operation "del" skips the switch and gets the plain Ok at the end.
            if ((model.Operation != "del" && param != null) || model.Operation == "del")
            {
                switch (model.Operation)
                {
                    case "edit":
                        if (Permission.CanEdit)
                        {
                            if (string.IsNullOrWhiteSpace(param.Code))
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

                            // An edit needs an existing Id. The stored row is loaded and tracked
                            // so that its values can be overwritten in place.
                            if (!string.IsNullOrEmpty(param.Id))
                            {
                                var saveParameter = _db.SystemParameters.FirstOrDefault(f => f.Id == param.Id);
                                if (saveParameter != null)
                                {
                                    // The catalog and the creation fields are copied from the
                                    // stored row onto the incoming object. SetValues copies every
                                    // matching property, so without this step the client's values,
                                    // or their defaults, would replace them.
                                    param.SystemCatalogId = saveParameter.SystemCatalogId;
                                    param.CreateTime = saveParameter.CreateTime;
                                    param.CreateUser = saveParameter.CreateUser;

                                    param.UpdateTime = DateTimeOffset.Now;
                                    param.UpdateUser = User.GetUserId();

                                    // This runs on the stored row before SetValues overwrites it.
                                    // Any exception from it reaches the outer catch, which returns
                                    // BadRequest with the base exception's message, and nothing is
                                    // saved.
                                    model.CheckRowVersion(saveParameter);
                                    // SetValues copies property values by name from param onto the
                                    // tracked entity. Only the properties that differ are marked
                                    // modified, so SaveChangesAsync updates just those columns.
                                    _db.Entry(saveParameter).CurrentValues.SetValues(param);
                                    await _db.SaveChangesAsync();
                                    return Json(ApiResult.Ok(null));
                                }
                                else
                                {
                                    return BadRequest(ApiResult.Error(_translate.Translate("error.msg.NotFindInDatabase")));
                                }
                            }
                        }
                        else
                        {
                            return Forbid();
                        }
                        break;
                    case "add":
                        if (Permission.CanAdd)
                        {
                            if (string.IsNullOrWhiteSpace(param.Code))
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
                                // A client-supplied Id is kept. Otherwise a version 7 GUID is
                                // made, which is time-ordered, so new rows sort roughly by
                                // creation time.
                                if (string.IsNullOrWhiteSpace(param.Id))
                                {
                                    param.Id = Guid.CreateVersion7().ToString();
                                }

                                // The catalog always comes from the server preference, whatever
                                // the client sent.
                                param.SystemCatalogId = _preference.SystemCatalogId;
                                param.CreateTime = DateTimeOffset.Now;
                                param.CreateUser = User.GetUserId();

                                _db.SystemParameters.Add(param);
                                await _db.SaveChangesAsync();
                                return Json(ApiResult.Ok(null));
                            }
                            else
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterIsNull")));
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
                            // A delete needs either Data or a non-empty Ids string. Otherwise it
                            // falls through to the final Ok response and nothing is removed.
                            if (param != null || !string.IsNullOrEmpty(model.Ids))
                            {
                                var delIds = new List<string>();
                                // A non-empty Ids string takes precedence over Data.Id. It is split
                                // on commas without trimming, so "a, b" yields "a" and " b", and
                                // the second will not match an Id with no space.
                                if (!string.IsNullOrEmpty(model.Ids))
                                {
                                    var ids = model.Ids.Split(',');
                                    delIds.AddRange(ids);
                                }
                                else if (param != null)
                                {
                                    if (!string.IsNullOrEmpty(param.Id))
                                    {
                                        delIds.Add(param.Id);
                                    }
                                }
                                // If Data came with an empty Id and Ids was empty, the list stays
                                // empty and the request returns Ok without touching the database.
                                if (delIds.Count > 0)
                                {
                                    using IDbContextTransaction dbTransaction = _db.Database.BeginTransaction();
                                    try
                                    {
                                        foreach (var id in delIds)
                                        {
                                            // Each id is looked up on its own. Ids with no
                                            // matching row are skipped, so "a,zzz" deletes "a" and
                                            // still returns Ok.
                                            var delObj = _db.SystemParameters.FirstOrDefault(f => f.Id == id);
                                            if (delObj != null)
                                            {
                                                // User habits that point at this parameter are
                                                // removed in the same save as the parameter. The
                                                // Count runs one query and RemoveRange enumerates
                                                // the same query again to load the rows.
                                                var uhs = _db.UserHabits.Where(f => f.SystemParameterId == id);
                                                if (uhs.Count() > 0)
                                                {
                                                    _db.UserHabits.RemoveRange(uhs);
                                                }
                                                _db.SystemParameters.Remove(delObj);
                                            }
                                        }
                                        await _db.SaveChangesAsync();
                                        dbTransaction.Commit();
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // On any failure the transaction is rolled back and the
                                        // client gets the innermost exception's message.
                                        _logger.LogError("System/EditParameter/Del error {0}", ex);
                                        dbTransaction.Rollback();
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
                        // Any other operation text, including a different case such as "Edit",
                        // gets a NotSupportOperation result with HTTP 200.
                        return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions outside the delete transaction, such as those from validation,
            // SaveChangesAsync or the row version check, end up here without logging.
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
        return Json(ApiResult.Ok(null));
    }
    /// <summary>
    /// 导出自定义参数
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "CustomParameter")]
    public IActionResult ExportCustomParameter(VxeExportQuery model)
    {
        try
        {
            if (Permission.CanExport)
            {
                // The export gets the ParameterQuery method itself, not its result, together with
                // the Translate delegate, so the exported rows come from the same query code as
                // the list.
                var (fileName, contentType, bytes) = _file.Export(model, ParameterQuery, Translate, null);
                return File(bytes, contentType, fileName);
            }
            else
            {
                return Forbid();
            }
        }
        catch (Exception ex)
        {
            // Forbid is returned only when export permission is missing. Failures in building or
            // writing the file are logged and returned as BadRequest.
            _logger.LogError("ExportCustomParameter error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }
    #endregion

    /// <summary>
    /// Builds a query over parameter types that is not tracked, is filtered by the JSON filter in
    /// model.Filters and is sorted by model.Sorts. It has no paging, so the pager or exporter that
    /// receives it decides how many rows to take.
    /// </summary>
    private IQueryable ParameterTypeQuery(VxeQuery model)
    {
        var filters = model.Filters;
        var sorts = model.Sorts;
        // The Select keeps the query as an IQueryable so that the filter and the dynamic OrderBy
        // below can be added to it.
        var data = _db.SystemParameterTypes.AsNoTracking().Select(s => s);

        if (!string.IsNullOrWhiteSpace(filters))
        {
            // Filters is JSON text deserialized into a VxeFilter, and malformed JSON throws a
            // JsonException here. The caller's catch turns it into BadRequest.
            var vxeFilter = JsonSerializer.Deserialize<VxeFilter>(filters);
            data = data.Where(vxeFilter);
        }
        // An empty sort falls back to Catalog then ParameterType. This default goes through the
        // same check, so both names must stay public properties of SystemParameterType, or every
        // unsorted request will throw.
        var sortstring = string.IsNullOrWhiteSpace(sorts) ? "Catalog, ParameterType" : sorts;
        // The sort text goes to Dynamic LINQ's OrderBy. It is checked first so that only property
        // paths with an optional direction reach that parser. Anything else throws an
        // ArgumentException, which the list and export actions return as BadRequest.
        if (!IsPropertySort(typeof(SystemParameterType), sortstring))
        {
            throw new ArgumentException("Invalid sort expression", nameof(model));
        }
        data = data.OrderBy(sortstring);
        return data;
    }

    /// <summary>
    /// Returns true only when every comma-separated part of sorts is a property path, optionally
    /// followed by one direction word. Example: "ParameterType desc, Catalog" splits into
    /// "ParameterType desc" and "Catalog". The first has the tokens ParameterType and desc, with
    /// desc in the list. The second is one token. Both names are found, so the result is true.
    /// </summary>
    private static bool IsPropertySort(Type type, string sorts)
    {
        string[] directions = ["asc", "ascending", "desc", "descending"];
        // TrimEntries removes spaces around each part but keeps empty parts. "A,,B" therefore
        // yields an empty middle part, which has no tokens and fails.
        foreach (var part in sorts.Split(',', StringSplitOptions.TrimEntries))
        {
            // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs
            // of it. So "Name   asc" gives the two tokens Name and asc, while "Name asc extra"
            // gives three and is rejected.
            var tokens = part.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0 || tokens.Length > 2)
            {
                return false;
            }
            // Direction words are compared without regard to case, so "DESC" and "Ascending" are
            // accepted. Any other second token, such as "desc2", fails.
            if (tokens.Length == 2 && !directions.Contains(tokens[1], StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }
            var current = type;
            // A dotted path is walked one level at a time through property types. "Owner.Name"
            // needs a public instance property Owner, and then a property Name on Owner's type.
            // Names match without regard to case.
            foreach (var name in tokens[0].Split('.'))
            {
                var prop = current.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop == null)
                {
                    return false;
                }
                current = prop.PropertyType;
            }
        }
        return true;
    }

    #region ParameterType
    /// <summary>
    /// 获取参数类型列表
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "ParameterType")]
    public async Task<IActionResult> GetParameterTypeList(VxePagerQuery model)
    {
        // As with custom parameters, a caller without read permission gets an Ok result with null
        // data.
        if (Permission.CanRead)
        {
            try
            {
                // The validated and sorted query from ParameterTypeQuery is paged here. An invalid
                // sort or filter surfaces as the BadRequest below, with the exception's message.
                var result = await ParameterTypeQuery(model).ToVxeApiResultAsync(model);
                return Json(result);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, nameof(GetParameterTypeList));
                return BadRequest(ApiResult.Error(e.Message));
            }
        }
        return Json(ApiResult.Ok(null));
    }

    /// <summary>
    /// 编辑参数类型
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "ParameterType")]
    public async Task<IActionResult> EditParameterType(EditableRequestModel<SystemParameterType> model)
    {
        try
        {
            var param = model.Data;
            // The same guard as for custom parameters: every operation but "del" needs Data, or
            // the request ends in the plain Ok at the end.
            if ((model.Operation != "del" && param != null) || model.Operation == "del")
            {
                switch (model.Operation)
                {
                    case "edit":
                        if (Permission.CanEdit)
                        {
                            if (string.IsNullOrWhiteSpace(param.ParameterType))
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterTypeCanNotBeNull")));
                            }

                            // Only the creation fields are taken from the stored row. Every other
                            // property, the catalog included if the type has one, takes the value
                            // sent by the client.
                            if (!string.IsNullOrEmpty(param.Id))
                            {
                                var saveParameterType = _db.SystemParameterTypes.FirstOrDefault(f => f.Id == param.Id);
                                if (saveParameterType != null)
                                {
                                    param.CreateTime = saveParameterType.CreateTime;
                                    param.CreateUser = saveParameterType.CreateUser;

                                    param.UpdateTime = DateTimeOffset.Now;
                                    param.UpdateUser = User.GetUserId();

                                    // Any exception from this check leaves the stored type
                                    // unchanged, and the outer catch reports it.
                                    model.CheckRowVersion(saveParameterType);
                                    _db.Entry(saveParameterType).CurrentValues.SetValues(param);
                                    await _db.SaveChangesAsync();
                                    return Json(ApiResult.Ok(null));
                                }
                                else
                                {
                                    return BadRequest(ApiResult.Error(_translate.Translate("error.msg.NotFindInDatabase")));
                                }
                            }
                        }
                        else
                        {
                            return Forbid();
                        }
                        break;
                    case "add":
                        if (Permission.CanAdd)
                        {
                            if (string.IsNullOrWhiteSpace(param.ParameterType))
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterTypeCanNotBeNull")));
                            }
                            if (param != null)
                            {
                                // The Id is made here only when the client sent none, just as for
                                // custom parameters.
                                if (string.IsNullOrWhiteSpace(param.Id))
                                {
                                    param.Id = Guid.CreateVersion7().ToString();
                                }

                                param.CreateTime = DateTimeOffset.Now;
                                param.CreateUser = User.GetUserId();

                                _db.SystemParameterTypes.Add(param);
                                await _db.SaveChangesAsync();
                                return Json(ApiResult.Ok(null));
                            }
                            else
                            {
                                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterIsNull")));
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
                            if (param != null || !string.IsNullOrEmpty(model.Ids))
                            {
                                var delIds = new List<string>();
                                // Ids wins over Data.Id and is split on commas without trimming,
                                // the same as in custom parameter deletion.
                                if (!string.IsNullOrEmpty(model.Ids))
                                {
                                    var ids = model.Ids.Split(',');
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
                                    using IDbContextTransaction dbTransaction = _db.Database.BeginTransaction();
                                    try
                                    {
                                        foreach (var id in delIds)
                                        {
                                            var delObj = _db.SystemParameterTypes.FirstOrDefault(f => f.Id == id);
                                            if (delObj != null)
                                            {
                                                // Parameters are matched to a type by the
                                                // ParameterType string, not by the type's Id.
                                                // Renaming a type through edit therefore leaves its
                                                // parameters pointing at the old string.
                                                var parametersOfType = _db.SystemParameters.Where(f => f.ParameterType == delObj.ParameterType);
                                                if (parametersOfType.Count() > 0)
                                                {
                                                    // This throw is caught just below. With Ids "a,b",
                                                    // where b still has parameters, the removal of "a"
                                                    // is only tracked and never saved, the transaction
                                                    // is rolled back, and the client receives this
                                                    // translated message.
                                                    throw new Exception(_translate.Translate("error.msg.ParameterTypeHasParameter"));
                                                }
                                                _db.SystemParameterTypes.Remove(delObj);
                                            }
                                        }
                                        await _db.SaveChangesAsync();
                                        dbTransaction.Commit();
                                    }
                                    catch (System.Exception ex)
                                    {
                                        // The rollback comes before the response, and the using
                                        // declaration disposes the transaction when the method
                                        // returns.
                                        _logger.LogError("System/EditParameterType/Del error {0}", ex);
                                        dbTransaction.Rollback();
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
                        // Unknown operation text gets a NotSupportOperation result with HTTP 200
                        // rather than BadRequest.
                        return Json(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            }
        }
        catch (Exception ex)
        {
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
        return Json(ApiResult.Ok(null));
    }
    /// <summary>
    /// 导出参数类型
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    [Permission(ActionName = "ParameterType")]
    public IActionResult ExportParameterType(VxeExportQuery model)
    {
        try
        {
            if (Permission.CanExport)
            {
                // The export uses ParameterTypeQuery, so an invalid sort in the export request
                // throws and is returned as BadRequest with the base exception's message.
                var (fileName, contentType, bytes) = _file.Export(model, ParameterTypeQuery, Translate, null);
                return File(bytes, contentType, fileName);
            }
            else
            {
                return Forbid();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("ExportParameterType error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }
    #endregion

    /// <summary>
    /// 获取请求ID
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public IActionResult GetRequestId()
    {
        // Returns the hardware information from the license service as the request id.
        // RequestLicense sends the same value to the cloud client.
        try
        {
            // The null-forgiving operator only silences the compiler. If the service is not
            // registered, the call below throws a NullReferenceException, which the catch turns
            // into BadRequest.
            var sevice = HttpContext.RequestServices.GetService<ILicenseService>()!;
            var requestId = sevice.GetHardwareInfo();
            return Json(ApiResult.Ok(requestId));
        }
        catch (Exception ex)
        {
            _logger.LogError("System/GetRequestId error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// 获取许可信息
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public IActionResult GetLicense()
    {
        try
        {
            var sevice = HttpContext.RequestServices.GetService<ILicenseService>()!;
            // The current license object is returned as it is, with no permission check in this
            // action.
            var model = sevice.CurrentLicense;
            return Json(ApiResult.Ok(model));
        }
        catch (Exception ex)
        {
            _logger.LogError("System/GetLicense error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }


    /// <summary>
    /// 获取许可信息
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public IActionResult GetLicenseInfo(RequestModel model)
    {
        try
        {
            // The license text is read from the request's extension data under the key "license".
            // A missing key or an empty value gets the LicenseCannotEmpty error.
            var licenseStr = model.ExtensionData.TryGetValue("license", out var value) ? value.ToString() : null;
            if (string.IsNullOrEmpty(licenseStr))
            {
                return BadRequest(ApiResult.Error(_translate.Translate("error.msg.LicenseCannotEmpty")));
            }
            var sevice = HttpContext.RequestServices.GetService<ILicenseService>()!;
            // The text is only parsed and returned for viewing. This action never calls Save, so
            // checking a license here does not change the stored one.
            var licenseModel = sevice.ParseLicense(licenseStr);
            return Json(ApiResult.Ok(licenseModel));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, nameof(GetLicenseInfo));
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// 申请许可
    /// </summary>
    /// <returns></returns>
    [HttpPost]
    public async Task<IActionResult> RequestLicense()
    {
        try
        {
            var sevice = HttpContext.RequestServices.GetService<ILicenseService>()!;
            // The hardware request id is computed first, because the cloud client needs it to look
            // up the license.
            var requestId = sevice.GetHardwareInfo();

            var cloud = HttpContext.RequestServices.GetService<ICloudClient>()!;
            var licenseRespose = await cloud.GetLicenseAsync(requestId);

            // The cloud reply must be a JSON object, or AsObject throws and the catch returns
            // BadRequest. Example: {"success":true,"data":"X"} returns Ok with "X", and
            // {"success":false,"data":"E"} returns BadRequest with "E".
            var result = JsonNode.Parse(licenseRespose)!.AsObject();
            // A missing "success" key counts as failure. A value that is not a boolean makes
            // GetValue throw, and a JSON null makes the null-forgiving access throw. Both end in
            // the catch.
            var success = result.ContainsKey("success") ? result["success"]!.GetValue<bool>() : false;
            // The same data field carries the license text on success and the error text on
            // failure. When the key is missing, the client gets null in either case.
            var data = result.ContainsKey("data") ? result["data"]!.GetValue<string>() : null;
            if (success)
            {
                return Json(ApiResult.Ok(data));
            }
            else
            {
                return BadRequest(ApiResult.Error(data));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("System/RequestLicense error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// 更新许可
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public IActionResult UpdateLicense(RequestModel model)
    {
        // The license text is checked before the role. A non-admin who sends an empty license gets
        // BadRequest, not Forbid.
        var licenseStr = model.ExtensionData.TryGetValue("license", out var value) ? value.ToString() : null;
        if (string.IsNullOrEmpty(licenseStr))
        {
            return BadRequest(ApiResult.Error(_translate.Translate("error.msg.LicenseCannotEmpty")));
        }
        else if (!User.IsInRole("admin"))
        {
            return Forbid();
        }
        try
        {
            var sevice = HttpContext.RequestServices.GetService<ILicenseService>()!;
            // The license is saved under the preference's catalog. The two caches are reset only
            // when Save reports a result greater than zero. A result of zero still returns Ok, but
            // the caches are left as they were.
            if (sevice.Save(_preference.SystemCatalogId, licenseStr) > 0)
            {
                // The menu cache is cleared along with the license cache, so menus are built again
                // under the new license on the next request.
                _menuCache.Reset();
                sevice.ResetCache();
            }
            return Json(ApiResult.Ok(null!));
        }
        catch (Exception ex)
        {
            _logger.LogError("System/UpdateLicense error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }
}
