/*
 * Checks how the API decides who may read and change data: through user grants, group grants, the
 * admin role, and page code System for actions without one of their own. It also checks how sort
 * text outside the allowed columns is refused or replaced by the different list endpoints. Callers
 * are named with user and roles, and roles: null leaves only the seeded grants to decide.
 */
using System.Net;
using System.Text.Json;

namespace Evrerel.Api.Tests;

public class PermissionTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Builds a minimal add request for EditParameter, with the id doubling as code and name.
    /// </summary>
    private static object NewParameter(string id) => new { operation = "add", data = new { id, code = id, name = id, parameterType = "t" } };

    [Fact]
    public async Task Rights_come_from_role_admin_user_grants_and_group_grants()
    {
        // reader holds only AccessPermission on page Parameter. editor holds AccessPermission
        // directly and AddPermission through its membership in group writers.
        api.Seed(new UserOpPermission { Id = "o1", UserId = "reader", PageCode = "Parameter", Permission = OperationPermission.AccessPermission },
            new SystemGroupUser { Id = "m1", SystemUserId = "editor", SystemGroupId = "writers" },
            new SystemGroupPermission { Id = "w1", SystemGroupId = "writers", PageCode = "Parameter", Permission = OperationPermission.AddPermission },
            new UserOpPermission { Id = "o2", UserId = "editor", PageCode = "Parameter", Permission = OperationPermission.AccessPermission });

        // A list call without rights still answers, but with null Data, while an edit is
        // Forbidden.
        Assert.Equal(JsonValueKind.Null, (await api.Post("GetParameterList", user: "nobody", roles: null)).Data.ValueKind);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("EditParameter", NewParameter("n1"), user: "nobody", roles: null)).Status);

        Assert.Equal(JsonValueKind.Object, (await api.Post("GetParameterList", user: "reader", roles: null)).Data.ValueKind);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("EditParameter", NewParameter("n2"), user: "reader", roles: null)).Status);

        // editor combines its own access grant with the group's add grant. boss has no grant and
        // gets through with the admin role in staff,admin.
        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditParameter", NewParameter("n3"), user: "editor", roles: null)).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditParameter", NewParameter("n4"), user: "boss", roles: "staff,admin")).Status);
    }

    [Fact]
    public async Task Actions_without_a_permission_attribute_use_page_code_System()
    {
        api.Seed(new Department { Id = "pd", Code = "D", Name = "D", Enabled = true },
            new UserOpPermission { Id = "o3", UserId = "clerk", PageCode = "System", Permission = OperationPermission.DeletePermission },
            new UserOpPermission { Id = "o4", UserId = "other", PageCode = "Department", Permission = OperationPermission.AllPermission });

        // EditDepartment is checked against page System: AllPermission on page Department does not
        // help other, while DeletePermission on System lets clerk delete.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("EditDepartment", new { operation = "del", ids = "pd" }, user: "other", roles: null)).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditDepartment", new { operation = "del", ids = "pd" }, user: "clerk", roles: null)).Status);
        // The delete turns Enabled off and keeps the row, so Find still returns it.
        Assert.False(api.Use(db => db.Departments.Find("pd").Enabled));
    }

    [Fact]
    public async Task Sort_text_outside_the_listed_columns_is_refused_or_replaced()
    {
        // Two users, and two enabled groups of one company, give each sort check two rows whose
        // order shows which sort was used.
        api.Seed(Rows.User("sa"), Rows.User("sb"), new Company { Id = "sc", ShortName = "S" },
            new SystemGroup { Id = "sg1", Name = "Alpha", CompanyId = "sc", Enabled = true }, new SystemGroup { Id = "sg2", Name = "Beta", CompanyId = "sc", Enabled = true });

        // Parameter types (IsPropertySort): refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("GetParameterTypeList", new { sorts = "Catalog; drop table Users" })).Status);
        // Column names match without regard to case, and several columns are separated by commas.
        Assert.Equal(HttpStatusCode.OK, (await api.Post("GetParameterTypeList", new { sorts = "catalog desc, ParameterType" })).Status);

        // Groups (IsColumnSort): replaced by Name.
        var groups = await api.Post("GetGroupByUserId", new { userId = "sa", sorts = "Name desc x" });
        // Name desc x is not a valid sort, so the names come back ascending by Name.
        Assert.Equal(new[] { "Alpha", "Beta" }, groups.Data.EnumerateArray().Select(g => g.GetProperty("name").GetString()));
        groups = await api.Post("GetGroupByUserId", new { userId = "sa", sorts = "Name desc" });
        Assert.Equal(new[] { "Beta", "Alpha" }, groups.Data.EnumerateArray().Select(g => g.GetProperty("name").GetString()));

        // Users of a department (BuildSortOrder): replaced by "UserName, Email".
        var users = await api.Post("GetUserByDepartmentId", new { sorts = "email up", pageSize = 100 });
        // email up is replaced by UserName, Email, which gives sa before sb. email descending is
        // accepted and reverses them.
        Assert.Equal(new[] { "sa", "sb" }, users.Rows.Select(r => r.GetProperty("id").GetString()));
        users = await api.Post("GetUserByDepartmentId", new { sorts = "email descending", pageSize = 100 });
        Assert.Equal(new[] { "sb", "sa" }, users.Rows.Select(r => r.GetProperty("id").GetString()));

        // Users without a menu (IsValidOrdering): refused text answers the rows all the same.
        Assert.Equal(2, (await api.Post("GetUsersByMenuId", new { menuId = "none", sorts = "Name,," })).Total);
        // On this endpoint a valid sort is applied: email desc puts sb first.
        users = await api.Post("GetUsersByMenuId", new { menuId = "none", sorts = "email desc" });
        Assert.Equal(new[] { "sb", "sa" }, users.Rows.Select(r => r.GetProperty("id").GetString()));
    }
}
