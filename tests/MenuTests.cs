/*
 * Exercises the menu and permission actions on small menu trees. Each tree is seeded under its own
 * id prefix, so tests that share the fixture's database do not see each other's rows. The helpers
 * read grants straight from the database in sorted order, so assertions can compare fixed arrays.
 * The cases cover marking assigned menus, granting a menu together with its ancestors, rollback of
 * a failed bulk grant, revoking grants along with the parents left childless, and translated
 * permission pages.
 */
using System.Net;
using System.Text.Json;

namespace Evrerel.Api.Tests;

public class MenuTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// A tree of its own: R > C > (L1, L2), R > X (disabled), R > O (OA).
    /// </summary>
    private void SeedTree(string p) => api.Seed(Rows.Menu(p + "R", null, false, oa: true), Rows.Menu(p + "C", p + "R", false, 1),
        Rows.Menu(p + "L1", p + "C", true, 2), Rows.Menu(p + "L2", p + "C", true, 1),
        Rows.Menu(p + "X", p + "R", true, 3, enabled: false), Rows.Menu(p + "O", p + "R", true, 4, oa: true));

    /// <summary>
    /// Grants are sorted ascending by menu id; for prefix c the order is cC, cL1, cL2, cR, so
    /// expected arrays mix parents and leaves.
    /// </summary>
    private string[] GroupMenus(string group) => api.Use(db => db.SystemGroupPermissions.Where(f => f.SystemGroupId == group).Select(s => s.LeftMenuId).Order().ToArray());

    /// <summary>
    /// Single throws unless exactly one grant links the group to the menu, so a duplicate grant
    /// would also fail the test.
    /// </summary>
    private string GroupGrantId(string group, string menu) => api.Use(db => db.SystemGroupPermissions.Single(f => f.SystemGroupId == group && f.LeftMenuId == menu).Id);

    private string[] UserMenus(string user) => api.Use(db => db.UserOpPermissions.Where(f => f.UserId == user).Select(s => s.LeftMenuId).Order().ToArray());

    /// <summary>
    /// Returns the single node whose key property equals id. Group trees name that key menuId,
    /// while user trees name it id.
    /// </summary>
    private static JsonElement Node(JsonElement nodes, string key, string id)
        => nodes.EnumerateArray().Single(n => n.GetProperty(key).GetString() == id);

    [Fact]
    public async Task Group_menu_tree_marks_the_assigned_menus()
    {
        SeedTree("a");
        api.Seed(new SystemGroupPermission { Id = "ag1", SystemGroupId = "ga", LeftMenuId = "aL1" });

        // The group id travels in the query string; the body is the empty object that Post sends.
        var tree = (await api.Post("GetSystemGroupMenus?id=ga")).Json;

        var root = Node(tree, "menuId", "aR");
        var system = Node(root.GetProperty("children"), "menuId", "aC");
        Assert.Equal("menu.aC", system.GetProperty("menuName").GetString());
        // Only the seeded leaf aL1 is marked; its parent aC reads as unassigned, so this tree does
        // not carry marks upward.
        Assert.False(system.GetProperty("isAssigned").GetBoolean());
        Assert.True(Node(system.GetProperty("children"), "menuId", "aL1").GetProperty("isAssigned").GetBoolean());
        Assert.False(Node(system.GetProperty("children"), "menuId", "aL2").GetProperty("isAssigned").GetBoolean());
    }

    [Fact]
    public async Task User_menu_trees_hold_enabled_and_oa_menus_with_the_users_marked()
    {
        SeedTree("b");
        api.Seed(new UserOpPermission { Id = "bu1", UserId = "ub", LeftMenuId = "bL2" });

        var root = Node((await api.Post("GetUserMenusTree?id=ub")).Json, "id", "bR");
        // Children come out in PageIndex order, C (1) before O (4). X is left out because it is
        // disabled.
        Assert.Equal(new[] { "bC", "bO" }, root.GetProperty("children").EnumerateArray().Select(n => n.GetProperty("id").GetString()));
        var leaves = Node(root.GetProperty("children"), "id", "bC").GetProperty("children");
        // L2 (PageIndex 1) comes before L1 (PageIndex 2) although L1 was seeded first, and only L2
        // carries the user's grant.
        Assert.Equal(new[] { ("bL2", true), ("bL1", false) }, leaves.EnumerateArray().Select(n => (n.GetProperty("id").GetString(), n.GetProperty("isAssigned").GetBoolean())));

        var oa = Node((await api.Post("GetUserOAMenusTree?id=ub")).Json, "id", "bR");
        // The OA tree keeps only the OA leaf O under R; R itself is seeded with IsOa set.
        Assert.Equal("bO", oa.GetProperty("children").EnumerateArray().Single().GetProperty("id").GetString());
    }

    [Fact]
    public async Task Assigning_one_menu_adds_its_parents_and_unassigning_clears_them()
    {
        SeedTree("c");
        await api.Post("AssignGroupToMenu", new { menuId = "cL1", groupId = "gc", isAssigned = true, menuParentId = "cC" });
        await api.Post("AssignGroupToMenu", new { menuId = "cL2", groupId = "gc", isAssigned = true, menuParentId = "cC" });
        // Granting a leaf also grants its parent C and grandparent R. The second leaf adds only
        // itself, so the parents are not granted twice.
        Assert.Equal(new[] { "cC", "cL1", "cL2", "cR" }, GroupMenus("gc"));

        await api.Post("AssignGroupToMenu", new { menuId = "cL1", groupId = "gc", isAssigned = false, menuParentId = "cC" });
        // Revoking L1 keeps C and R while L2 still needs them; revoking L2 as well then removes
        // both parents.
        Assert.Equal(new[] { "cC", "cL2", "cR" }, GroupMenus("gc"));
        await api.Post("AssignGroupToMenu", new { menuId = "cL2", groupId = "gc", isAssigned = false, menuParentId = "cC" });
        Assert.Empty(GroupMenus("gc"));

        await api.Post("AssignUserToMenu", new { menuId = "cL1", userId = "uc", isAssigned = true, menuParentId = "cC" });
        Assert.Equal(new[] { "cC", "cL1", "cR" }, UserMenus("uc"));
        await api.Post("AssignUserToMenu", new { menuId = "cL1", userId = "uc", isAssigned = false, menuParentId = "cC" });
        Assert.Empty(UserMenus("uc"));
    }

    [Fact]
    public async Task Bulk_grants_add_each_menu_with_its_missing_ancestors()
    {
        SeedTree("d");

        Assert.Equal(HttpStatusCode.OK, (await api.Post("AddUserMenu", new { groupId = "gd", menuIds = new[] { "dL1" } })).Status);
        Assert.Equal(new[] { "dC", "dL1", "dR" }, GroupMenus("gd"));
        // PageCode is copied from the menu's Code. The requested leaf receives AllPermission,
        // while an ancestor added on its behalf receives only AccessPermission.
        var granted = api.Use(db => db.SystemGroupPermissions.Where(f => f.SystemGroupId == "gd").ToDictionary(f => f.LeftMenuId, f => (f.PageCode, f.Permission)));
        Assert.Equal(("page.dL1", OperationPermission.AllPermission), granted["dL1"]);
        Assert.Equal(("page.dC", OperationPermission.AccessPermission), granted["dC"]);

        await api.Post("AddUserUserPermission", new { userId = "ud", menuIds = new[] { "dL2" } });
        Assert.Equal(new[] { "dC", "dL2", "dR" }, UserMenus("ud"));

        // With operation add, userId and menuIds are read from the top level of the body, next to
        // an empty data object.
        await api.Post("EditUserUserPermission", new { operation = "add", data = new { }, userId = "ud2", menuIds = new[] { "dL1" } });
        Assert.Equal(new[] { "dC", "dL1", "dR" }, UserMenus("ud2"));

        // One request grants the menu and its ancestors to each listed group.
        await api.Post("EditMenuGroup", new { operation = "add", data = new { menuId = "dL2", groupIds = new[] { "gd2", "gd3" } } });
        Assert.Equal(new[] { "dC", "dL2", "dR" }, GroupMenus("gd2"));
        Assert.Equal(new[] { "dC", "dL2", "dR" }, GroupMenus("gd3"));

        // An empty menu list, a missing user id and an empty group list are each answered with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("AddUserMenu", new { groupId = "gd", menuIds = Array.Empty<string>() })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("AddUserUserPermission", new { menuIds = new[] { "dL1" } })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditMenuGroup", new { operation = "add", data = new { menuId = "dL1", groupIds = Array.Empty<string>() } })).Status);
    }

    [Fact]
    public async Task Bulk_grant_of_an_unknown_menu_rolls_back_the_whole_request()
    {
        SeedTree("e");

        // eL1 is valid and comes first, so an empty result shows that its grant and its ancestors'
        // grants were undone when "missing" failed.
        var reply = await api.Post("AddUserMenu", new { groupId = "ge", menuIds = new[] { "eL1", "missing" } });

        Assert.Equal(HttpStatusCode.BadRequest, reply.Status);
        Assert.Empty(GroupMenus("ge"));
    }

    [Fact]
    public async Task Revoking_removes_grants_and_clears_parents_left_without_children()
    {
        SeedTree("f");
        await api.Post("AddUserMenu", new { groupId = "gf", menuIds = new[] { "fL1", "fL2" } });

        // Deleting the L1 grant keeps C and R because L2 still sits under C. Deleting L2 leaves C
        // childless, which removes C and then R.
        await api.Post("EditMenuGroup", new { operation = "del", ids = GroupGrantId("gf", "fL1") });
        Assert.Equal(new[] { "fC", "fL2", "fR" }, GroupMenus("gf"));
        await api.Post("EditMenuGroup", new { operation = "del", ids = GroupGrantId("gf", "fL2") });
        Assert.Empty(GroupMenus("gf"));

        // Both actions must delete a user grant and clear its ancestors, so each round grants L1
        // again before deleting it.
        foreach (var action in new[] { "EditMenuUser", "EditMenu" })
        {
            await api.Post("AddUserUserPermission", new { userId = "uf", menuIds = new[] { "fL1" } });
            var id = api.Use(db => db.UserOpPermissions.Single(f => f.UserId == "uf" && f.LeftMenuId == "fL1").Id);
            Assert.Equal(HttpStatusCode.OK, (await api.Post(action, new { operation = "del", ids = id })).Status);
            Assert.Empty(UserMenus("uf"));
        }

        await api.Post("AddUserMenu", new { groupId = "gf", menuIds = new[] { "fL1" } });
        // Unlike EditMenuGroup, this revoke removes only the leaf grant and leaves C and R in
        // place.
        await api.Post("EditGroupPermission", new { operation = "del", ids = GroupGrantId("gf", "fL1") });
        Assert.Equal(new[] { "fC", "fR" }, GroupMenus("gf"));
    }

    [Fact]
    public async Task Revoking_a_parent_and_its_child_in_one_request_removes_both()
    {
        SeedTree("h");
        await api.Post("AddUserMenu", new { groupId = "gh", menuIds = new[] { "hL1" } });

        // The ancestor R and its descendant L1 are revoked in one request. The request must still
        // succeed, and C, left childless, is removed too.
        var reply = await api.Post("EditMenuGroup", new { operation = "del", ids = $"{GroupGrantId("gh", "hR")},{GroupGrantId("gh", "hL1")}" });

        Assert.Equal(HttpStatusCode.OK, reply.Status);
        Assert.Empty(GroupMenus("gh"));
    }

    [Fact]
    public async Task Revoking_a_users_grant_takes_effect_at_once()
    {
        // The test expects a grant on this menu, whose Code is Parameter, to decide whether ug,
        // who has no roles, can read GetParameterList.
        api.Seed(new LeftMenu { Id = "gP", Code = "Parameter", IsLeaf = true });
        foreach (var action in new[] { "EditUserPermission", "EditUserUserPermission" })
        {
            await api.Post("AddUserUserPermission", new { userId = "ug", menuIds = new[] { "gP" } });
            // With the grant the action returns an object; without it the data is null and the
            // status is not an error.
            Assert.Equal(JsonValueKind.Object, (await api.Post("GetParameterList", user: "ug", roles: null)).Data.ValueKind);

            var id = api.Use(db => db.UserOpPermissions.Single(f => f.UserId == "ug").Id);
            await api.Post(action, new { operation = "del", ids = id });

            Assert.Empty(UserMenus("ug"));
            // This check comes straight after the revoke, so any cached grants must already
            // reflect it.
            Assert.Equal(JsonValueKind.Null, (await api.Post("GetParameterList", user: "ug", roles: null)).Data.ValueKind);
        }
    }

    [Fact]
    public async Task Permission_pages_list_types_menus_and_buttons_translated()
    {
        // Only the permission type's key has an Italian translation; the button and menu keys have
        // none.
        api.Seed(new PermissionType { Id = "pt1", PermissionTypeId = OperationPermission.EditPermission, LanguageKey = "perm.edit" },
            new GridButton { Id = "gb1", ButtonName = "button.save" },
            new LeftMenu { Id = "hM", MenuName = "menu.hM" },
            new MultiLanguage { Id = "hT", Language = "it", Code = "perm.edit", Value = "Modifica" });

        // The Accept-Language value "it" selects the Italian translation rows through Preference.
        var pages = (await api.Post("GetRoleOpPages", language: "it")).Json;

        var all = pages.GetProperty("all").EnumerateArray().Select(e => e.GetString()).ToList();
        // A translated key comes back as its translated value, and an untranslated key comes back
        // unchanged.
        Assert.Contains("Modifica", all);
        Assert.Contains("menu.hM", all);
        Assert.Contains("button.save", all);
        var type = pages.GetProperty("dbData").EnumerateArray().Single(e => e.GetProperty("key").GetString() == "perm.edit");
        // The dbData entry pairs the language key with the permission's numeric value, which the
        // test expects to be 4 for EditPermission.
        Assert.Equal(4, type.GetProperty("value").GetInt32());
    }
}
