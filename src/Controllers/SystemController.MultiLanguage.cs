/*
 * Manages translation rows (MultiLanguage) for an admin controller. One action adds, edits or
 * deletes rows, another bulk-inserts new codes from an uploaded dictionary for one language, and a
 * third exports a filtered, sorted query as a file. Each successful write resets the translation
 * and language caches and upgrades the "lang" cache version, so later lookups and clients pick up
 * the new text. The upload also resets the menu caches. Export gets its query from
 * MultiLanguageQuery, which rejects sort strings that IsPropertySort does not accept.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Evrerel.Api.Extensions;
using Evrerel.Api.Models;
using Evrerel.EF.Core.Stores;
using Evrerel.ImportExport;
using Evrerel.Interfaces;
using Evrerel.Menu;
using Evrerel.Models;
using Evrerel.Services.Cloud;
using Evrerel.Store.System;
using Evrerel.Translation;
using Evrerel.VxeGrid;

// ReSharper disable InconsistentNaming

namespace Evrerel.Api.Controllers;

/// <summary>
/// 系统管理
/// </summary>
public partial class SystemController : BaseController
{
    #region 多语言

    /// <summary>
    ///     编辑多语言
    /// </summary>
    [HttpPost]
    [Permission(ActionName = "MultiLanguage")]
    public async Task<IActionResult> EditMultiLanguage(EditableRequestModel<MultiLanguage> model)
    {
        try
        {
            var param = model.Data;
            var oper = model.Operation;
            var rowid = model.Ids;
            // Deletion may arrive with null Data because it can work from Ids alone, while every
            // other operation needs Data. An unknown operation with null Data gets ParameterIsNull
            // instead of NotSupportedOperation.
            if ((oper != "del" && param != null) || oper == "del")
                switch (oper)
                {
                    //编辑
                    case "edit":
                        if (!Permission.CanEdit) return Forbid();
                        if (string.IsNullOrWhiteSpace(param.Language))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.LanguageCanNotBeNull")));
                        if (string.IsNullOrWhiteSpace(param.Code))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.CodeCanNotBeNull")));
                        if (string.IsNullOrWhiteSpace(param.Value))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ValueCanNotBeNull")));
                        // An edit whose Id is empty saves nothing, leaves the switch at break and
                        // reaches the final Ok result.
                        if (!string.IsNullOrEmpty(param.Id))
                        {
                            var original = _db.MultiLanguages.FirstOrDefault(f => f.Id == param.Id);
                            if (original != null)
                            {
                                // SetValues copies every property of param onto the tracked row,
                                // so the stored creation fields are put back first to keep the
                                // client from overwriting them.
                                param.CreateTime = original.CreateTime;
                                param.CreateUser = original.CreateUser;
                                param.UpdateTime = DateTimeOffset.Now;
                                param.UpdateUser = User.GetUserId();
                                model.CheckRowVersion(original);
                                _db.Entry(original).CurrentValues.SetValues(param);
                                await _db.SaveChangesAsync();
                                // Caches are cleared only after the save succeeds, so a failed
                                // save leaves the cached text untouched.
                                _translate.ResetCache();
                                _languageCache.Reset();
                                _cacheVersion.UpgradeCacheVersion("lang");
                                return Json(ApiResult.Ok());
                            }
                            return BadRequest(ApiResult.Error(_translate.Translate("error.msg.NotFindInDatabase")));
                        }
                        break;
                    //新增
                    case "add":
                        if (!Permission.CanAdd) return Forbid();
                        if (string.IsNullOrWhiteSpace(param.Language))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.LanguageCanNotBeNull")));
                        if (string.IsNullOrWhiteSpace(param.Code))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.CodeCanNotBeNull")));
                        if (string.IsNullOrWhiteSpace(param.Value))
                            return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ValueCanNotBeNull")));
                        if (param != null)
                        {
                            // A client-supplied Id is kept. Otherwise a version 7 GUID is created,
                            // and its time-based prefix makes new Ids sort roughly by creation
                            // order.
                            if (string.IsNullOrWhiteSpace(param.Id)) param.Id = Guid.CreateVersion7().ToString();
                            param.CreateTime = DateTimeOffset.Now;
                            param.CreateUser = User.GetUserId();
                            _db.MultiLanguages.Add(param);
                            await _db.SaveChangesAsync();
                            _translate.ResetCache();
                            _languageCache.Reset();
                            _cacheVersion.UpgradeCacheVersion("lang");
                            return Json(ApiResult.Ok());
                        }
                        

                        return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterIsNull")));

                    case "del":
                        if (!Permission.CanDelete) return Forbid();
                        if (param != null || !string.IsNullOrEmpty(rowid))
                        {
                            var delIds = new List<string>();
                            // Ids take precedence over Data.Id when both are sent.
                            if (!string.IsNullOrEmpty(rowid))
                            {
                                // "a,b,c" yields three ids. Parts are not trimmed, so "a, b" looks
                                // up " b", finds nothing and skips it.
                                string[] ids = rowid.Split(",");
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
                                // All removals go through one SaveChanges inside an explicit
                                // transaction, so a failure deletes none of the listed rows.
                                await using var dbTransaction = await _db.Database.BeginTransactionAsync();
                                try
                                {
                                    foreach (var id in delIds)
                                    {
                                        // Ids with no matching row are skipped silently rather
                                        // than reported.
                                        var delObj = _db.MultiLanguages.FirstOrDefault(f => f.Id == id);
                                        if (delObj != null) _db.MultiLanguages.Remove(delObj);
                                    }
                                    await _db.SaveChangesAsync();
                                    await dbTransaction.CommitAsync();
                                    // Cache resets happen only after the commit, so a rollback
                                    // leaves the caches as they were.
                                    _translate.ResetCache();
                                    _languageCache.Reset();
                                    _cacheVersion.UpgradeCacheVersion("lang");
                                }
                                catch (Exception ex)
                                {
                                    _logger.LogError("System/EditMultiLanguage/Del error {error}", ex);
                                    // Rollback runs before the error response is built, and the
                                    // transaction is disposed when the using scope ends.
                                    await dbTransaction.RollbackAsync();
                                    return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                                }
                            }
                        }

                        // Reaching this point returns Ok even if no id was given or nothing
                        // matched.
                        break;

                    default:
                        return BadRequest(ApiResult.NotSupportOperation(_translate.Translate("error.msg.NotSupportedOperation")));
                }
            else
                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.ParameterIsNull")));
        }
        catch (Exception ex)
        {
            // The outer catch covers validation, lookup and save failures for edit and add,
            // returning the innermost exception's message.
            _logger.LogError("EditMultiLanguage {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }

        // Only edits without an Id and delete requests that did not fail reach this shared success
        // result.
        return Json(ApiResult.Ok());
    }


    /// <summary>
    ///   上传并替换,根据字典更新数据库的语言
    /// </summary>
    [HttpPost]
    [Permission(ActionName = "MultiLanguage")]
    public async Task<IActionResult> UploadMultiLanguage(RequestModel<MultiLanguageModel> model)
    {
        var lang = model.Data.Language;
        var messages = model.Data.Message;
        if (string.IsNullOrEmpty(lang)) return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.LanguageCannotEmpty")));
        if (messages == null || messages.Count == 0) return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.MessageCannotEmpty")));
        // Any English variant, such as "en-US" or "EN-gb", is stored under the single code "en".
        if (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase)) lang = "en";
        try
        {
            // Existing codes are lowercased so the comparison below ignores case. If "Save" is
            // stored, an uploaded "save" is treated as existing and skipped.
            var existCodes = await _db.MultiLanguages.Where(f => f.Language == lang).Select(s => s.Code.ToLower()).ToListAsync();
            var langs = new List<MultiLanguage>();
            // Only codes missing for this language are inserted, and existing rows keep their
            // current values.
            var codes = messages.Where(f => !existCodes.Contains(f.Key.ToLower())).Select(s => s.Key).Distinct();
            foreach (var code in codes)
            {
                var value = messages[code].ToString();
                langs.Add(new MultiLanguage { Language = lang, Code = code, Value = value, CreateTime = DateTimeOffset.Now, CreateUser = User.GetUserId() });
            }

            // When every uploaded code already exists, nothing is added and the call still returns
            // Ok.
            if (langs.Count > 0)
            {
                await _db.AddRangeAsync(langs);
                await _db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            // Unlike the other actions, this returns the outer exception message and does not log
            // it.
            return BadRequest(ApiResult.Error(ex.Message));
        }
        finally
        {
            // The finally block runs on both success and failure, so caches are cleared even when
            // the insert threw.
            _languageCache.Reset();
            _menuCache.Reset();
            _menuService.ResetCache();
            _translate.ResetCache();
            _cacheVersion.UpgradeCacheVersion("lang");
        }
        // The translation cache is reset a second time here, on the success path only.
        _translate.ResetCache();
        return Json(ApiResult.Ok());
    }

    
    /// <summary>
    ///     导出多语言表
    /// </summary>
    [HttpPost]
    [Permission(ActionName = "MultiLanguage")]
    public IActionResult ExportMultiLanguage([FromBody] VxeExportQuery model)
    {
        try
        {
            if (Permission.CanExport)
            {
                // Column headers are translated through "MultiLanguage.{column}", so a Code column
                // becomes the text for "MultiLanguage.Code".
                var (fileName, contentType, cs) = _file.Export(model, q => MultiLanguageQuery(q), o => _translate.Translate($"MultiLanguage.{o}"));
                return File(cs, contentType, fileName);
            }

            // A caller without export permission gets Forbid, not an error result.
            return Forbid();
        }
        catch (Exception ex)
        {
            // This also catches the ArgumentException that MultiLanguageQuery throws for a
            // rejected sort, turning it into BadRequest.
            _logger.LogError("ExportMultiLanguage error: {err}", ex);
            return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// Builds the untracked, filtered and sorted query of translations used by the export.
    /// </summary>
    private IQueryable MultiLanguageQuery(VxeQuery model)
    {
        // AsNoTracking keeps the read-only export from loading rows into the change tracker.
        var data = _db.MultiLanguages.AsNoTracking().Select(s => s);
        if (!string.IsNullOrWhiteSpace(model.Filters))
        {
            // Filters arrive as a JSON string, are deserialized into a VxeFilter and then applied
            // through a Where overload that takes that filter.
            data = data.Where(JsonSerializer.Deserialize<VxeFilter>(model.Filters));
        }
        // With no sort given, results are ordered by Language and then by Code.
        var sortstring = string.IsNullOrWhiteSpace(model.Sorts) ? "Language, Code" : model.Sorts;
        // The sort string is checked against MultiLanguage's properties before it reaches the
        // string-based OrderBy.
        if (!IsPropertySort(typeof(MultiLanguage), sortstring))
        {
            throw new ArgumentException("Invalid sort expression", nameof(model));
        }
        return data.OrderBy(sortstring);
    }

    #endregion
}
