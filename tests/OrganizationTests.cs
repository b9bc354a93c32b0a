/*
 * Covers department, group and user administration on rows with ids unique to each test. The lists
 * for choosing new members are read with a page size of 100, so every seeded user fits on one
 * page. The tests check that edits persist and that invalid edits get 400. They also check that
 * member-picking lists leave out current members and disabled users. Finally, deleting a
 * department disables it, and a user who holds grants or memberships is not deleted.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace Evrerel.Api.Tests;

public class OrganizationTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Reads only the rows of the returned page; Total is ignored, so a list longer than the page
    /// size would hide some ids.
    /// </summary>
    private static List<string> Ids(Reply page) => page.Rows.Select(r => r.GetProperty("id").GetString()).ToList();

    [Fact]
    public async Task Departments_are_edited_and_disabled_and_their_users_removed()
    {
        // da is a member of d1, db is not, and dc is disabled, giving one case each for the
        // outside list below.
        api.Seed(new Department { Id = "d1", Code = "HR", Name = "Human", Enabled = true }, Rows.User("da"), Rows.User("db"), Rows.User("dc", enabled: false),
            new DepartmentUser { Id = "du1", DepartmentId = "d1", UserId = "da" });

        await api.Post("EditDepartment", new { operation = "edit", data = new { id = "d1", code = "HR", name = "People", departmentType = "staff", enabled = true } });
        // The second Find is answered from the entity the context already tracks, without another
        // query.
        Assert.Equal(("People", "staff"), api.Use(db => (db.Departments.Find("d1").Name, db.Departments.Find("d1").DepartmentType)));
        // An empty name fails validation and gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditDepartment", new { operation = "edit", data = new { id = "d1", code = "HR", name = "" } })).Status);

        // The list offers only enabled users who are not yet members. pageSize replaces
        // VxePagerQuery's default of 10.
        var outside = Ids(await api.Post("GetUserByDepartmentId", new { departmentId = "d1", pageSize = 100 }));
        Assert.Contains("db", outside);
        Assert.DoesNotContain("da", outside);
        Assert.DoesNotContain("dc", outside);

        await api.Post("EditDepartmentUser", new { operation = "del", ids = "du1" });
        // Once the membership row du1 is deleted, da is offered again.
        Assert.Contains("da", Ids(await api.Post("GetUserByDepartmentId", new { departmentId = "d1", pageSize = 100 })));

        // Deleting a department marks it disabled instead of removing the row, and records the
        // signed-in user root as UpdateUser.
        await api.Post("EditDepartment", new { operation = "del", ids = "d1" });
        var disabled = api.Use(db => db.Departments.Find("d1"));
        Assert.Equal((false, "root"), (disabled.Enabled, disabled.UpdateUser));
    }

    [Fact]
    public async Task Group_memberships_are_added_and_removed_and_lists_leave_members_out()
    {
        api.Seed(new Company { Id = "co", ShortName = "Acme" }, Rows.User("ga"), Rows.User("gb"),
            new SystemGroup { Id = "g1", Name = "Editors", CompanyId = "co", Enabled = true },
            new SystemGroup { Id = "g2", Name = "Viewers", CompanyId = "co", Enabled = true });

        await api.Post("EditUserGroup", new { operation = "add", data = new { userId = "ga", groupIds = new[] { "g1", "g2" } } });
        // Adding g1 a second time must not create a duplicate membership, so the count stays at 2.
        await api.Post("EditUserGroup", new { operation = "add", data = new { userId = "ga", groupIds = new[] { "g1" } } });
        Assert.Equal(2, api.Use(db => db.SystemGroupUsers.Count(f => f.SystemUserId == "ga")));

        var groups = await api.Post("GetGroupByUserId", new { userId = "gb" });
        // gb belongs to no group, so both groups are offered, each with its company's ShortName as
        // companyName.
        Assert.Equal(new[] { ("g1", "Acme"), ("g2", "Acme") }, groups.Data.EnumerateArray().Select(g => (g.GetProperty("id").GetString(), g.GetProperty("companyName").GetString())));
        // ga already belongs to both groups, so nothing is offered.
        Assert.Empty((await api.Post("GetGroupByUserId", new { userId = "ga" })).Data.EnumerateArray());
        var users = Ids(await api.Post("GetUsersByGroupId", new { groupId = "g1", pageSize = 100 }));
        Assert.Contains("gb", users);
        Assert.DoesNotContain("ga", users);

        string Membership(string group) => api.Use(db => db.SystemGroupUsers.Single(f => f.SystemUserId == "ga" && f.SystemGroupId == group).Id);
        await api.Post("EditGroupUser", new { operation = "del", ids = Membership("g1") });
        // A membership can be removed from either side, through the group or through the user;
        // both calls take membership ids.
        await api.Post("EditUserGroup", new { operation = "del", ids = Membership("g2") });
        Assert.Equal(0, api.Use(db => db.SystemGroupUsers.Count(f => f.SystemUserId == "ga")));
    }

    [Fact]
    public async Task Users_are_edited_and_kept_while_they_hold_grants()
    {
        api.Seed(Rows.User("ua"), Rows.User("ub"), new LeftMenu { Id = "um", Code = "page.um" },
            new UserOpPermission { Id = "uop", UserId = "ua", LeftMenuId = "um" });

        // The edit sets columns beyond the seeded ones, including disabling the user and naming a
        // delegate.
        await api.Post("EditUser", new { operation = "edit", data = new { id = "ua", email = "ua@example.com", userName = "ann", enabled = false, delegateUserId = "ub", title = "Dr", manageLevel = 2 } });
        var edited = api.Use(db => db.Users.Find("ua"));
        Assert.Equal(("ann", false, "ub", "Dr", 2), (edited.UserName, edited.Enabled, edited.DelegateUserId, edited.Title, edited.ManageLevel));

        // The list for a menu leaves out users who already hold a grant on that menu.
        var outside = Ids(await api.Post("GetUsersByMenuId", new { menuId = "um" }));
        Assert.Contains("ub", outside);
        Assert.DoesNotContain("ua", outside);

        // ua holds a grant and ub a group membership, so each delete gets 400 and both rows
        // remain.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditUser", new { operation = "del", ids = "ua" })).Status);
        api.Seed(new SystemGroupUser { Id = "ugm", SystemUserId = "ub", SystemGroupId = "gx" });
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditUser", new { operation = "del", ids = "ub" })).Status);
        Assert.Equal(2, api.Use(db => db.Users.Count(f => f.Id == "ua" || f.Id == "ub")));

        // ExecuteDelete removes the grant directly in the database, outside the API, so ua no
        // longer holds any grant.
        api.Use(db => db.UserOpPermissions.Where(f => f.Id == "uop").ExecuteDelete());
        await api.Post("EditUser", new { operation = "del", ids = "ua" });
        // With the grant gone, the delete succeeds and the user row is removed.
        Assert.Null(api.Use(db => db.Users.Find("ua")));
    }
}
