/*
 * Checks the data dictionary endpoints. Generation makes one layout per table of the EF Core
 * model, marking each column's primary key and unique group. A layout memo is edited under its row
 * version, and a layout that still has details cannot be deleted.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace Evrerel.Api.Tests;

public class TableLayoutTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Data_dictionary_holds_every_table_with_keys_and_unique_groups()
    {
        api.Seed(new UserOpPermission { Id = "r1", UserId = "reader", PageCode = "TableLayout", Permission = OperationPermission.AccessPermission });
        // Generating needs more than AccessPermission on page TableLayout, while the default
        // caller may generate.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("GenerateTableLayout", user: "reader", roles: null)).Status);
        Assert.Equal(HttpStatusCode.OK, (await api.Post("GenerateTableLayout")).Status);

        // Table names are read from the EF Core model. The Where keeps only those, since layouts
        // seeded by the other test in this class can also be listed.
        var tables = api.Use(db => db.Model.GetEntityTypes().Select(e => e.GetTableName()).Order().ToList());
        var page = await api.Post("GetTableLayoutList", new { pageSize = 100 });
        Assert.Equal(tables, page.Rows.Select(r => r.GetProperty("tableName").GetString()).Where(tables.Contains).Order());

        var layouts = page.Rows.Single(r => r.GetProperty("tableName").GetString() == "TableLayoutDetails");
        var columns = layouts.GetProperty("columns").EnumerateArray()
            .ToDictionary(c => c.GetProperty("colName").GetString(), c => (c.GetProperty("isPrimaryKey").GetBoolean(), c.GetProperty("uniqueGroup").ToString()));
        // Id is the primary key in unique group 1. ColName and TableLayoutId share group 2, so one
        // unique index covers both. Description is in no group, shown as an empty text.
        Assert.Equal((true, "1"), columns["Id"]);
        Assert.Equal((false, "2"), columns["ColName"]);
        Assert.Equal((false, "2"), columns["TableLayoutId"]);
        Assert.Equal((false, ""), columns["Description"]);

        // Made again, the dictionary keeps one layout per table.
        Assert.Equal(HttpStatusCode.OK, (await api.Post("GenerateTableLayout")).Status);
        // Counting the layouts of model tables shows that a second generation replaces the layouts
        // rather than adding to them.
        Assert.Equal(tables.Count, api.Use(db => db.TableLayouts.Count(t => tables.Contains(t.TableName))));
    }

    [Fact]
    public async Task Memo_is_edited_and_a_layout_with_details_is_kept()
    {
        api.Seed(new TableLayout { Id = "l1", TableName = "Orders" }, new TableLayout { Id = "l2", TableName = "Lines" },
            new TableLayoutDetail { Id = "d1", TableLayoutId = "l2", ColName = "Id" });
        var stored = api.Use(db => db.TableLayouts.Find("l1"));

        // The edit must carry the RowVersion read from the stored row.
        await api.Post("EditTableLayout", new { operation = "edit", data = new { id = "l1", tableName = "Orders", memo = "orders of customers", rowVersion = stored.RowVersion } });
        Assert.Equal("orders of customers", api.Use(db => db.TableLayouts.Find("l1").Memo));

        // Only updated rows pass the UpdateTime filter, and l1, just edited, comes first in
        // descending order.
        var sorted = await api.Post("GetTableLayoutList", new { filters = """[{"field":"UpdateTime","operator":"ne","value":null}]""", sorts = "UpdateTime desc" });
        Assert.Equal("l1", sorted.Rows[0].GetProperty("id").GetString());

        // l2 has detail d1, so its delete is refused and it stays, while l1 has no details and is
        // removed.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditTableLayout", new { operation = "del", ids = "l2" })).Status);
        await api.Post("EditTableLayout", new { operation = "del", ids = "l1" });
        Assert.Equal((null, "Lines"), api.Use(db => (db.TableLayouts.Find("l1")?.TableName, db.TableLayouts.Find("l2")?.TableName)));
    }
}
