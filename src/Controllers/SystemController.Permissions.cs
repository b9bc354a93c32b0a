/*
 * Manages which menus each system group and each user may open, with menus forming a tree through
 * ParentMenuId. Granting a menu also grants every ancestor that lacks a grant, walking up until a
 * parent id matches no menu. Revoking a menu removes the row, then climbs the tree, removing each
 * parent grant unless another child of that parent is still granted. Read endpoints left-join
 * menus with the grant rows, so every menu appears with an IsAssigned flag, and TreeHelper shapes
 * the flat list into a tree. GetRoleOpPages gathers permission type keys plus menu and button
 * names for translation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Evrerel.Api.Controllers;
using Evrerel.Api.Models;
using Evrerel.EF.Core.Stores;
using Evrerel.Menu;
using Evrerel.Models.API;
using Evrerel.Models.API.Model;

namespace Evrerel.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]/[action]")]
public partial class SystemController : BaseController
{
    #region permission
    /// <summary>
    /// 清除用户类型的权限
    /// </summary>
    /// <param name="menuId">菜单Id</param>
    /// <param name="parentMenuId">父菜单Id</param>
    /// <param name="userId">用户Id</param>
    async Task ClearParentAssigned(string menuId, string parentMenuId, string userId)
    {
        // A top-level menu has no parent grant to prune, so the climb ends here.
        if (string.IsNullOrEmpty(parentMenuId))
        {
            return;
        }
        // Counts this user's grants on other children of the same parent, excluding menuId by id
        // so the menu being revoked never keeps its parent alive. The nested Any runs as one
        // query.
        var hasGrantedSibling = _db.UserOpPermissions.Any(a => a.UserId == userId && a.LeftMenuId != menuId && _db.Menus.Any(f => a.LeftMenuId == f.Id && f.ParentMenuId == parentMenuId));
        // Any granted sibling keeps the parent and everything above it, so pruning stops.
        if (hasGrantedSibling)
        {
            return;
        }
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == parentMenuId);
        if (menu == null)
        {
            return;
        }
        var oldPermission = await _db.UserOpPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menu.Id && f.UserId == userId);

        if (oldPermission != null)
        {
            _db.Remove(oldPermission);
        }
        await _db.SaveChangesAsync();
        // Moves up one level: the parent becomes the menu whose siblings are checked. Example:
        // revoking C under B under A removes B if B has no other granted child, then calls with
        // (B, A) and removes A the same way; it stops once a menu has no ParentMenuId.
        if (!string.IsNullOrEmpty(menu.ParentMenuId))
        {
            await ClearParentAssigned(parentMenuId, menu.ParentMenuId, userId);
        }
    }

    /// <summary>
    /// 清除角色类型的权限
    /// </summary>
    /// <param name="menuId">菜单Id</param>
    /// <param name="parentMenuId">父菜单Id</param>
    /// <param name="groupId">角色Id</param>
    /// <returns></returns>
    async Task ClearRoleParentAssigned(string menuId, string parentMenuId, string groupId)
    {
        // Same pruning as ClearParentAssigned but over group grants, and without the empty-parent
        // check, so an empty parentMenuId still reaches both queries.
        var hasGrantedSibling =
    _db.SystemGroupPermissions.Any(a => a.SystemGroupId == groupId && a.LeftMenuId != menuId &&
            _db.Menus.Any(f => a.LeftMenuId == f.Id && f.ParentMenuId == parentMenuId));
        if (hasGrantedSibling)
        {
            return;
        }
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == parentMenuId);
        if (menu == null)
        {
            return;
        }
        var oldPermission = await _db.SystemGroupPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menu.Id && f.SystemGroupId == groupId);

        if (oldPermission != null)
        {
            _db.Remove(oldPermission);
        }
        await _db.SaveChangesAsync();
        if (!string.IsNullOrEmpty(menu.ParentMenuId))
        {
            await ClearRoleParentAssigned(parentMenuId, menu.ParentMenuId, groupId);
        }
    }
    #endregion permission
}

#region permission
public partial class SystemController : BaseController
{
    /// <summary>
    /// 取消角色类型权限
    /// </summary>
    /// <param name="menuId">菜单Id</param>
    /// <param name="parentMenuId">父菜单Id</param>
    /// <param name="groupId">角色Id</param>
    /// <returns></returns>
    async Task ClearGroupParentOpAssigned(string menuId, string parentMenuId, string groupId)
    {
        // Without a parent there is nothing above to prune.
        if (string.IsNullOrEmpty(parentMenuId))
        {
            return;
        }
        // A grant for this group on any other child of the same parent means the parent must stay
        // granted.
        var hasGrantedSibling = _db.SystemGroupPermissions
            .Any(a => a.SystemGroupId == groupId
            && a.LeftMenuId != menuId
            && _db.Menus.Any(f => a.LeftMenuId == f.Id
            && f.ParentMenuId == parentMenuId));
        if (hasGrantedSibling)
        {
            return;
        }
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == parentMenuId);
        if (menu == null)
        {
            return;
        }
        var oldPermission = await _db.SystemGroupPermissions
            .FirstOrDefaultAsync(f => f.LeftMenuId == menu.Id && f.SystemGroupId == groupId);

        if (oldPermission != null)
        {
            _db.Remove(oldPermission);
        }
        await _db.SaveChangesAsync();
        if (!string.IsNullOrEmpty(menu.ParentMenuId))
        {
            // Climbs one level, passing the parent as the menu whose siblings are checked next.
            await ClearGroupParentOpAssigned(parentMenuId, menu.ParentMenuId, groupId);
        }
    }
 
    /// <summary>
    /// 菜单
    /// </summary>
    /// <param name="systemGroupId"></param>
    /// <returns></returns>
    private List<MenuViewModel> ModulePermission(string systemGroupId)
    {
        // The group id sits inside the join key, so the filter goes into the join condition; menus
        // with no grant for this group still produce a row with o null instead of being dropped,
        // as a WHERE on o would do.
        var query = from d in _db.LeftMenus
                    join o in _db.SystemGroupPermissions
                    on new { d.Id, f = systemGroupId } equals new { Id = o.LeftMenuId, f = o.SystemGroupId }
                    into g
                    from o in g.DefaultIfEmpty()
                    select new MenuViewModel
                    {
                        MenuId = d.Id,
                        PageIndex = d.PageIndex,
                        IsAssigned = o == null ? false : (bool?)true,
                        MenuName = d.MenuName,
                        MenuParentId = d.ParentMenuId,
                    };
        // Rows are materialized and sorted by Id in memory before TreeHelper formats them.
        var menus = query.ToList().OrderBy(d => d.Id).ToList();
        #region grow tree
        //格式化
        var target = TreeHelper<MenuViewModel>.Format(menus).ToList();
        #endregion grow tree
        // This PageIndex sort applies to the list returned by Format.
        return target.OrderBy(o => o.PageIndex).ToList();
    }

    /// <summary>
    /// 修改角色分组关系
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public async Task<IActionResult> AssignGroupToMenu([FromBody] SystemGroupPermissionDto model)
    {
        // The same empty OperationResult is returned on both paths, so the response carries no
        // outcome detail.
        var result = new OperationResult();
        var menuId = model.MenuId;
        var groupId = model.GroupId;
        var hasAssigned = model.IsAssigned;
        var parentMenuId = model.MenuParentId;
        // IsAssigned false is a revoke request; true is a grant.
        if (!hasAssigned)
        {
            var row = await _db.SystemGroupPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menuId && f.SystemGroupId == groupId);
            if (row != null)
            {
                _db.Remove(row);
            }
            await _db.SaveChangesAsync();
            // After removing the row, ancestor grants left without any granted child are pruned.
            await ClearGroupParentOpAssigned(menuId, parentMenuId, groupId);
        }
        else
        {
            // Any existing row for this menu and group is deleted and a new one added, so the pair
            // ends with a single row rather than a duplicate.
            var oldRow = await _db.SystemGroupPermissions
                .FirstOrDefaultAsync(f => f.LeftMenuId == menuId && f.SystemGroupId == groupId);
            if (oldRow != null)
            {
                _db.Remove(oldRow);
            }
            var role = new SystemGroupPermission()
            {
                LeftMenuId = menuId,
                SystemGroupId = groupId,
            };
            _db.SystemGroupPermissions.Update(role);
            // The delete and the insert are saved together in one SaveChangesAsync.
            await _db.SaveChangesAsync();
            // Then every ancestor that lacks a grant for this group receives one.
            await AddParentPermissionForSystemGroup(menuId, parentMenuId, groupId);
        }
        return Json(result);
    }

    /// <summary>
    /// Walks up from parentMenuId until a lookup finds no menu. A parent already granted does not
    /// stop the walk, so all ancestors are checked up to the root. Example: granting C under B
    /// under A adds B and A if missing. The ParentMenuId chain must end; a cycle would recurse
    /// without end.
    /// </summary>
    private async Task AddParentPermissionForSystemGroup(string menuId, string parentMenuId, string groupId)
    {
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == parentMenuId);
        if (menu == null)
        {
            return;
        }
        var oldPermission = await _db.SystemGroupPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menu.Id && f.SystemGroupId == groupId);

        //if the parent menu is not granted yet, add it to db, then go on up to the root
        if (oldPermission == null)
        {
            var newPermission = new SystemGroupPermission()
            {
                LeftMenuId = menu.Id,
                SystemGroupId = groupId,
            };
            _db.SystemGroupPermissions.Add(newPermission);
            await _db.SaveChangesAsync();
        }
        // The next level uses this menu's own parent id.
        await AddParentPermissionForSystemGroup(parentMenuId, menu.ParentMenuId, groupId);
    }

    /// <summary>
    /// 分配模块权限
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    [HttpPost]
    public async Task<IActionResult> AssignUserToMenu([FromBody] UserOpPermissionDto model)
    {
        var result = new OperationResult();
        //请求参数
        var menuId = model.MenuId;
        var userId = model.UserId;
        var hasAssigned = model.IsAssigned;
        var parentMenuId = model.MenuParentId;
        //如果是Json字符串格式进行传递的
        if (!hasAssigned)//如果之前已经分配过了
        {
            // Revoke path for a user: the row is removed only if it exists, and the save still
            // runs.
            var oldPermission = await _db.UserOpPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menuId && f.UserId == userId);
            if (oldPermission != null)
            {
                _db.Remove(oldPermission);
            }
            await _db.SaveChangesAsync();
            // Then the user's ancestor grants are pruned the same way as for groups.
            await ClearParentAssigned(menuId, parentMenuId, userId);
        }
        else
        {
            // Grant path: an existing row is replaced so the user and menu pair keeps a single
            // row.
            var oldRow = await _db.UserOpPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menuId && f.UserId == userId);
            if (oldRow != null)
            {
                _db.Remove(oldRow);
            }
            var role = new UserOpPermission()
            {
                LeftMenuId = menuId,
                UserId = userId,
            };
            _db.UserOpPermissions.Update(role);
            await _db.SaveChangesAsync();
            // Every ancestor the user lacks is then granted.
            await AddParentPermissionForUser(menuId, parentMenuId, userId);
        }
        return Json(result);
    }

    /// <summary>
    /// Same upward walk as AddParentPermissionForSystemGroup, over user grants; a parent already
    /// granted does not stop it.
    /// </summary>
    private async Task AddParentPermissionForUser(string menuId, string parentMenuId, string userId)
    {
        var menu = await _db.Menus.FirstOrDefaultAsync(f => f.Id == parentMenuId);
        if (menu == null)
        {
            return;
        }
        var oldPermission = await _db.UserOpPermissions.FirstOrDefaultAsync(f => f.LeftMenuId == menu.Id && f.UserId == userId);

        //if the parent menu is not granted yet, add it to db, then go on up to the root
        if (oldPermission == null)
        {
            var newPermission = new UserOpPermission()
            {
                LeftMenuId = menu.Id,
                UserId = userId,
            };
            _db.UserOpPermissions.Add(newPermission);
            await _db.SaveChangesAsync();
        }
        await AddParentPermissionForUser(parentMenuId, menu.ParentMenuId, userId);
    }
    /// <summary>
    /// 角色菜单树列表
    /// </summary>
    /// <param name="id">角色的菜单列表</param>
    /// <returns></returns>
    public JsonResult GetSystemGroupMenus(string id = "")
    {
        // The group id is passed straight through to the left-joined menu query.
        var data = ModulePermission(id);
        return Json(data);
    }

    /// <summary>
    /// 用户菜单树
    /// </summary>
    /// <param name="id">用户的菜单Id</param>
    /// <returns></returns>
    public JsonResult GetUserMenusTree(string id = "")
    {
        //查询条件表达式的不定数量和复杂度不一样，增加了数据库端组合和构造 SQL 的难度，进而导致了潜在的性能问题。
        var query = from f in _db.LeftMenus
                    join e in _db.UserOpPermissions on new { IdV = f.Id, UserId = id }
                                   equals new { IdV = e.LeftMenuId, UserId = e.UserId } into joined
                    from e in joined.DefaultIfEmpty()//左关联
                    where f.Enabled == true
                    orderby f.PageIndex
                    select new
                    {
                        // A null e means no grant row for this user, so IsAssigned becomes false
                        // rather than the menu being dropped.
                        f.Id,
                        Title = f.MenuName,
                        f.ParentMenuId,
                        IsAssigned = e == null ? false : (bool?)true,
                    };
        // Only enabled menus are loaded, already sorted by PageIndex in the query, so children
        // keep that order when grouped.
        var menus = query.ToList();
        // Null entries in the formatted output are removed before serialization.
        var data = TreeHelper<TreeViewModel>.Format(menus).Where(w => w != null).ToList();
        return Json(data);
    }

    /// <summary>
    /// 用户工作流菜单树
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public JsonResult GetUserOAMenusTree(string id = "")
    {
        //查询条件表达式的不定数量和复杂度不一样，增加了数据库端组合和构造 SQL 的难度，进而导致了潜在的性能问题。
        var query = from f in _db.LeftMenus
                    join e in _db.UserOpPermissions on new { IdV = f.Id, UserId = id }
                                   equals new { IdV = e.LeftMenuId, UserId = e.UserId } into joined
                    from e in joined.DefaultIfEmpty()//左关联
                    where f.Enabled == true && f.IsOa == true
                    orderby f.PageIndex
                    select new
                    {
                        // Same projection as GetUserMenusTree, with the query limited to menus
                        // flagged IsOa.
                        f.Id,
                        Title = f.MenuName,
                        f.ParentMenuId,
                        IsAssigned = e == null ? false : (bool?)true,
                    };
        var menus = query.ToList();
        // Nulls are removed from the formatted tree, as in GetUserMenusTree.
        var data = TreeHelper<TreeViewModel>.Format(menus).Where(w => w != null).ToList();
        return Json(data);
    }

    public JsonResult GetRoleOpPages()
    {
        var records = _db.PermissionTypes.ToList();
        // Each permission type becomes a key and value pair, with the id cast to int.
        var listEntity = records.Select(t => new { key = t.LanguageKey, value = ((int)t.PermissionTypeId) });
        // A serialize and deserialize round trip turns the anonymous objects into typed
        // ModelTransfer entries by matching JSON property names.
        var models = JsonSerializer.Deserialize<ModelTransfer<int, string, int>[]>(JsonSerializer.Serialize(listEntity));
        // The keys form the start of the list of strings to translate.
        var lastResult = models.Select(o => o.Key).ToList();
        var menus = _db.LeftMenus.Select(o => new { o.Id, Title = o.MenuName }).ToList();
        var buttons = _db.gridButtons.Select(o => new { Id = o.Id, Title = o.ButtonName }).ToList();
        // Concat needs both anonymous types to have matching members, so menus and buttons give
        // the same Id and Title shape.
        var menusAndButtons = menus.Concat(buttons);
        lastResult.AddRange(menusAndButtons.Select(o => o.Title));
        // Each collected string goes through Tt for the all list, while dbData returns the typed
        // entries unchanged.
        var data = new { all = lastResult.Select(o => Tt[o]), dbData = models, needTranslate = true };
        return Json(data);
    }
}
#endregion permission
