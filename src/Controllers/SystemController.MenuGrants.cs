/*
 * Grants menu permissions either to a role group or to one user, then also grants the ancestors it
 * can find for each newly granted leaf menu. Both endpoints read their ids from the request's
 * extension data, validate them, check Permission.CanAdd, and write inside one database
 * transaction that is rolled back on any exception. Each row is built by CreateMenuPermission from
 * a caller-supplied factory, which loads the menu and stamps catalog, creator and rights.
 * GetParentMenus walks ParentMenuId links over an in-memory copy of all menus. The menu service
 * cache is reset only after a successful commit.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Evrerel.Services.Cloud;
using Evrerel;
using Evrerel.Interfaces;
using Evrerel.Models;
using Evrerel.EF.Core.Stores;
using Evrerel.Models.Core;
using Evrerel.Permissions;
using System.Linq.Dynamic.Core;
using System.Text.Json;

namespace Evrerel.Api.Controllers
{
    /// <summary>
    /// 系统功能控制器
    /// </summary>
    public partial class SystemController : BaseController
    {
        /// <summary>
        /// 为角色添加菜单
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> AddUserMenu(RequestModel model)
        {
            var groupId = model.ExtensionData.TryGetValue("groupId", out var groupIdValue) ? groupIdValue.ToString() : null;
            // Deserialization runs before the try block, so a malformed menuIds value surfaces as
            // an unhandled exception rather than the rollback response.
            var menuIds = model.ExtensionData.TryGetValue("menuIds", out var menuIdsValue) ? JsonSerializer.Deserialize<string[]>(menuIdsValue) : null;
            (LeftMenu menu, SystemGroupPermission perm) CreatePermission(string id) => CreateUserGroupPermission((menuId) => new SystemGroupPermission() { LeftMenuId = menuId, SystemGroupId = groupId ?? "" }, id);
            if (string.IsNullOrWhiteSpace(groupId))
            {

                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.GroupIdCannotEmpty")));
            }
            if (menuIds == null || menuIds.Count() == 0)
            {

                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.MenuIdCanNotBeNull")));
            }
            // Validation errors are returned before the permission check, so a caller without add
            // rights still sees parameter errors first.
            if (Permission.CanAdd)
            {
                var addMenuIds = new List<string>();
                // One transaction spans every SaveChangesAsync below, so a failure anywhere undoes
                // grants already saved in this request.
                using var trans = _db.Database.BeginTransaction();
                try
                {
                    foreach (var id in menuIds.Distinct())
                    {
                        if (_db.SystemGroupPermissions.Any(f => f.LeftMenuId == id && f.SystemGroupId == groupId))
                        {
                            continue;
                        }
                        // The created row is added to the context but not saved until the loop
                        // ends, so the Any check above queries only the database; an id repeated
                        // in the same request is taken once by Distinct.
                        var (menu, addItem) = CreatePermission(id);
                        // Only leaves seed the ancestor walk; a non-leaf menu granted directly
                        // adds no parent rows.
                        if (menu.IsLeaf)
                        {
                            addMenuIds.Add(id);
                        }
                        _db.SystemGroupPermissions.Add(addItem);
                    }
                    // Saved first so the group query below sees the rows just added.
                    await _db.SaveChangesAsync();
                    // DistinctBy collapses shared ancestors: leaves X and Y both under P under
                    // root R give [P, R, P, R], reduced to [P, R].
                    var parents = GetParentMenus(addMenuIds).DistinctBy(f => f.Id).ToList();
                    if (parents.Count > 0)
                    {
                        var groupMenus = _db.SystemGroupPermissions.Where(f => f.SystemGroupId == groupId).Select(s => s.LeftMenuId).ToList();
                        // Ancestors the group already holds, from earlier requests or from this
                        // request's own ids, are skipped. Example: granting leaf C under B under A
                        // when B is held adds only A.
                        var missingParents = parents.Where(f => !groupMenus.Any(w => w == f.Id)).ToList();
                        if (missingParents.Count > 0)
                        {
                            foreach (var item in missingParents)
                            {
                                // An ancestor's rights follow its own IsLeaf flag, so a non-leaf
                                // ancestor receives access only.
                                var parentGrant = CreatePermission(item.Id);
                                _db.SystemGroupPermissions.Add(parentGrant.perm);
                                await _db.SaveChangesAsync();
                            }
                        }
                    }
                    await _db.SaveChangesAsync();
                    trans.Commit();
                    // Runs after commit, so cached menus never reflect a rolled-back grant.
                    _menuService.ResetCache();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    // The innermost exception's message is returned, including the not-found error
                    // thrown for an unknown menu id.
                    return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                }

                return Json(ApiResult.Ok());
            }

            return Forbid();
        }
        /// <summary>
        /// 为用户添加菜单
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> AddUserUserPermission(RequestModel model)
        {

            // Same flow as AddUserMenu, keyed on userId and writing UserOpPermissions; duplicates
            // are checked per user instead of per group.
            var userId = model.ExtensionData.TryGetValue("userId", out var userIdValue) ? userIdValue.ToString() : null;
            var menuIds = model.ExtensionData.TryGetValue("menuIds", out var menuIdsValue) ? JsonSerializer.Deserialize<string[]>(menuIdsValue) : null;
            (LeftMenu menu, UserOpPermission perm) CreatePermission(string id) => CreateUserOpPermission((menuId) => new UserOpPermission() { LeftMenuId = menuId, UserId = userId }, id);

            if (string.IsNullOrWhiteSpace(userId))
            {

                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.UserIdCannotEmpty")));
            }
            if (menuIds == null || menuIds.Count() == 0)
            {

                return BadRequest(ApiResult.ParameterError(_translate.Translate("error.msg.MenuIdCanNotBeNull")));
            }
            if (Permission.CanAdd)
            {
                var addMenuIds = new List<string>();
                using var trans = _db.Database.BeginTransaction();
                try
                {
                    foreach (var id in menuIds.Distinct())
                    {
                        if (_db.UserOpPermissions.Any(f => f.LeftMenuId == id && f.UserId == userId))
                        {
                            continue;
                        }
                        var (menu, addItem) = CreatePermission(id);
                        if (menu.IsLeaf)
                        {
                            addMenuIds.Add(id);
                        }
                        _db.UserOpPermissions.Add(addItem);

                    }
                    await _db.SaveChangesAsync();
                    var parents = GetParentMenus(addMenuIds).DistinctBy(f => f.Id).ToList();
                    if (parents.Count > 0)
                    {
                        // Re-read after the save so parents added by this request's own ids are
                        // not inserted twice.
                        var userMenus = _db.UserOpPermissions.Where(f => f.UserId == userId).Select(s => s.LeftMenuId).ToList();
                        var missingParents = parents.Where(f => !userMenus.Any(w => w == f.Id)).ToList();
                        if (missingParents.Count > 0)
                        {
                            foreach (var item in missingParents)
                            {
                                var parentGrant = CreatePermission(item.Id);
                                _db.UserOpPermissions.Add(parentGrant.perm);
                                await _db.SaveChangesAsync();
                            }
                        }
                    }
                    await _db.SaveChangesAsync();
                    trans.Commit();
                    _menuService.ResetCache();
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    return BadRequest(ApiResult.Error(ex.GetBaseException().Message));
                }

                return Json(ApiResult.Ok());
            }

            return Forbid();
        }

        /// <summary>
        /// Typed wrapper letting the group endpoint reuse the generic builder.
        /// </summary>
        private (LeftMenu menu, SystemGroupPermission perm) CreateUserGroupPermission(Func<string, SystemGroupPermission> factory, string menuId)
            => CreateMenuPermission(factory, menuId);

        /// <summary>
        /// Typed wrapper for per-user rows over the same generic builder.
        /// </summary>
        private (LeftMenu menu, UserOpPermission perm) CreateUserOpPermission(Func<string, UserOpPermission> factory, string menuId)
            => CreateMenuPermission(factory, menuId);

        /// <summary>
        /// Reads the menu and makes its permission with the factory, stamped as
        /// EnsureRolePermissionTask does: a leaf gets every right, any other menu access only.
        /// </summary>
        private (LeftMenu menu, T perm) CreateMenuPermission<T>(Func<string, T> factory, string menuId) where T : MenuPermission
        {
            // Throws a translated not-found error; callers run this inside their try, so the whole
            // request rolls back.
            var menu = _db.Menus.FirstOrDefault(f => f.Id == menuId) ?? throw new Exception(_translate.TranslateFormat("error.msg.N_IsNotExists", "Menu"));
            var perm = factory(menuId);
            // A version 7 GUID is time-ordered, so new ids sort roughly by creation; stored
            // upper-cased.
            perm.Id = Guid.CreateVersion7().ToString().ToUpper();
            perm.SystemCatalogId = _preference.SystemCatalogId;
            perm.CreateTime = DateTimeOffset.Now;
            // The creator is the signed-in caller, not the group or user receiving the grant.
            perm.CreateUser = User.GetUserId();
            perm.PageCode = menu.Code;
            perm.Permission = menu.IsLeaf ? OperationPermission.AllPermission : OperationPermission.AccessPermission;
            return (menu, perm);
        }

        /// <summary>
        /// Every ancestor of the given menus, up to the root.
        /// </summary>
        private List<LeftMenu> GetParentMenus(List<string> menuIds)
        {
            // Loads every menu once, untracked, into a dictionary keyed by Id so the walk makes no
            // query per step; ToDictionary throws if two menus share an Id.
            var menus = _db.Menus.AsNoTracking().ToDictionary(m => m.Id);
            var parents = new List<LeftMenu>();
            foreach (var id in menuIds)
            {
                // An id not in the dictionary yields a null parent and contributes nothing.
                var parentId = menus.GetValueOrDefault(id)?.ParentMenuId;
                // The walk stops at a root (null ParentMenuId) or at a parent id that matches no
                // menu.
                while (parentId != null && menus.TryGetValue(parentId, out var parent))
                {
                    // Ancestors are appended per leaf without deduplication; callers remove
                    // repeats.
                    parents.Add(parent);
                    parentId = parent.ParentMenuId;
                }
            }
            return parents;
        }
    }
}
