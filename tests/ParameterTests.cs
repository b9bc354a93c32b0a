/*
 * Drives the parameter, custom parameter and parameter type endpoints through ApiFixture. Rows are
 * put in place with Seed, requests go through Post, and the database is read back with Use to
 * check what each call stored or removed. xUnit gives every test in the class the same fixture
 * instance, so rows seeded or added by one test stay visible to the others. That is why each test
 * uses its own ids, codes and parameter types.
 */
using System.Net;

namespace Evrerel.Api.Tests;

public class ParameterTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Builds a parameter whose Name repeats its Code. The catalog defaults to "default", and the
    /// list test below shows that rows in any other catalog are left out.
    /// </summary>
    private static SystemParameter Parameter(string id, string code, string type, int order, string catalog = "default")
        => new() { Id = id, Code = code, Name = code, ParameterType = type, OrderNumber = order, SystemCatalogId = catalog };

    [Fact]
    public async Task Parameter_list_filters_sorts_and_pages_within_the_catalog()
    {
        // Only p1 to p3 match both the mail type and the default catalog: p4 is in catalog other
        // and p5 has type ui.
        api.Seed(new SystemParameterType { Id = "pt1", ParameterType = "mail", Description = "Mail" },
            Parameter("p1", "mail.a", "mail", 1), Parameter("p2", "mail.b", "mail", 2), Parameter("p3", "mail.c", "mail", 3),
            Parameter("p4", "mail.d", "mail", 4, catalog: "other"), Parameter("p5", "ui.a", "ui", 1));

        var page = await api.Post("GetParameterList", new
        {
            filters = """[{"field":"ParameterType","operator":"eq","value":"mail"}]""",
            sorts = "Code desc",
            currentPage = 2,
            pageSize = 1
        });

        // Total counts all three matches, not the single row on the page. Sorted by Code
        // descending they run mail.c, mail.b, mail.a, so page 2 of size 1 holds mail.b. Its
        // parameterTypeName comes from the Description of type row pt1.
        Assert.Equal(3, page.Total);
        Assert.Equal(("mail.b", "Mail"), (page.Rows.Single().GetProperty("code").GetString(), page.Rows.Single().GetProperty("parameterTypeName").GetString()));
    }

    [Fact]
    public async Task Parameter_list_sorts_on_its_time_columns()
    {
        // The two rows are one day apart in CreateTime, and sorting on CreateTimeLocal descending
        // must put time.new first.
        var older = Parameter("p6", "time.old", "time", 1);
        older.CreateTime = DateTimeOffset.Now.AddDays(-1);
        var newer = Parameter("p7", "time.new", "time", 2);
        newer.CreateTime = DateTimeOffset.Now;
        api.Seed(older, newer);

        var page = await api.Post("GetParameterList", new { filters = """[{"field":"ParameterType","operator":"eq","value":"time"}]""", sorts = "CreateTimeLocal desc" });

        Assert.Equal(new[] { "time.new", "time.old" }, page.Rows.Select(r => r.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task Parameters_are_added_edited_and_deleted_with_their_user_habits()
    {
        // The add keeps the given id but stores the row in catalog default, not in the elsewhere
        // sent with the request.
        var add = await api.Post("EditParameter", new { operation = "add", data = new { id = "p10", code = "smtp", name = "SMTP", parameterType = "mail", systemCatalogId = "elsewhere" } });
        Assert.Equal(HttpStatusCode.OK, add.Status);
        Assert.Equal("default", api.Use(db => db.SystemParameters.Find("p10").SystemCatalogId));

        // The edit sends the full row again, now with a Value, and the stored Value follows it.
        await api.Post("EditParameter", new { operation = "edit", data = new { id = "p10", code = "smtp", name = "SMTP", parameterType = "mail", value = "mail.local" } });
        Assert.Equal("mail.local", api.Use(db => db.SystemParameters.Find("p10").Value));

        // A user habit pointing at p10 is removed together with the parameter, as the count pair
        // (0, 0) shows.
        api.Seed(new UserHabit { Id = "h1", SystemParameterId = "p10" });
        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditParameter", new { operation = "del", ids = "p10" })).Status);
        Assert.Equal((0, 0), api.Use(db => (db.SystemParameters.Count(f => f.Id == "p10"), db.UserHabits.Count(f => f.Id == "h1"))));

        // An empty Ids leaves the id to Data.
        await api.Post("EditParameter", new { operation = "add", data = new { id = "p11", code = "pop", name = "POP", parameterType = "mail" } });
        await api.Post("EditParameter", new { operation = "del", ids = "", data = new { id = "p11" } });
        Assert.Null(api.Use(db => db.SystemParameters.Find("p11")));

        // An add without an id is refused with BadRequest.
        var empty = await api.Post("EditParameter", new { operation = "add", data = new { code = "x", name = "x" } });
        Assert.Equal(HttpStatusCode.BadRequest, empty.Status);
    }

    [Fact]
    public async Task Custom_parameters_are_listed_edited_and_exported()
    {
        await api.Post("EditCustomParameter", new { operation = "add", data = new { id = "c1", code = "custom.one", name = "One", parameterType = "custom", value = "1" } });
        // The edit replaces value 1 with 2, which the list below must show.
        await api.Post("EditCustomParameter", new { operation = "edit", data = new { id = "c1", code = "custom.one", name = "One", parameterType = "custom", value = "2" } });

        var list = await api.Post("GetCustomParameterList", new { filters = """[{"field":"Code","operator":"contains","value":"custom"}]""" });
        Assert.Equal("2", list.Rows.Single().GetProperty("value").GetString());

        var export = await api.Post("ExportCustomParameter", new { filters = """[{"field":"Code","operator":"contains","value":"custom"}]""" });
        // RemoveEmptyEntries drops a trailing newline, so two lines mean the header plus the
        // single row for c1.
        var lines = export.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("Id,Code,", lines[0]);
        Assert.StartsWith("c1,custom.one,", lines[1]);
        Assert.Equal(2, lines.Length);

        // Custom parameters live in the same SystemParameters set, which is where the Find below
        // looks for c1 after the delete.
        await api.Post("EditCustomParameter", new { operation = "del", ids = "c1" });
        Assert.Null(api.Use(db => db.SystemParameters.Find("c1")));
    }

    [Fact]
    public async Task Parameter_types_are_listed_edited_exported_and_kept_while_in_use()
    {
        // Both types go in catalog msg, and the edit changes only the description of t2.
        await api.Post("EditParameterType", new { operation = "add", data = new { id = "t1", parameterType = "sms", catalog = "msg", description = "SMS" } });
        await api.Post("EditParameterType", new { operation = "add", data = new { id = "t2", parameterType = "fax", catalog = "msg", description = "Fax" } });
        await api.Post("EditParameterType", new { operation = "edit", data = new { id = "t2", parameterType = "fax", catalog = "msg", description = "Telefax" } });

        // Sorting on Description descending gives Telefax before SMS.
        var list = await api.Post("GetParameterTypeList", new { filters = """[{"field":"Catalog","operator":"eq","value":"msg"}]""", sorts = "Description desc" });
        Assert.Equal(new[] { "Telefax", "SMS" }, list.Rows.Select(r => r.GetProperty("description").GetString()));

        var export = await api.Post("ExportParameterType", new { filters = """[{"field":"Catalog","operator":"eq","value":"msg"}]""" });
        // Three lines are expected: the header and the rows for t1 and t2.
        Assert.Equal(3, export.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        // Parameter p20 uses type sms, so t1 is in use. Deleting t2 and t1 together is refused as
        // a whole and both types remain, while t2 alone can then be deleted.
        api.Seed(Parameter("p20", "sms.gateway", "sms", 1));
        var inUse = await api.Post("EditParameterType", new { operation = "del", ids = "t2,t1" });
        Assert.Equal(HttpStatusCode.BadRequest, inUse.Status);
        Assert.Equal(2, api.Use(db => db.SystemParameterTypes.Count(f => f.Catalog == "msg")));

        await api.Post("EditParameterType", new { operation = "del", ids = "t2" });
        Assert.Null(api.Use(db => db.SystemParameterTypes.Find("t2")));
    }
}
