/*
 * Covers the translation endpoints. Rows are added, edited and deleted with audit users and row
 * versions. Stale versions and blank fields are refused with a message looked up in the caller's
 * language. Language files are uploaded, and CSV is exported with translated headers. The language
 * argument of Post picks the caller's language.
 */
using System.Net;

namespace Evrerel.Api.Tests;

public class TranslationTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Reads a row by id afresh through the fixture and returns null once it is gone.
    /// </summary>
    private MultiLanguage Row(string id) => api.Use(db => db.MultiLanguages.FirstOrDefault(f => f.Id == id));

    [Fact]
    public async Task Translations_are_added_edited_and_deleted()
    {
        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditMultiLanguage", new { operation = "add", data = new { id = "t1", language = "fr", code = "hello", value = "bonjour" } })).Status);
        var added = Row("t1");
        // A Post without a user argument is recorded as root in CreateUser.
        Assert.Equal(("fr", "hello", "bonjour", "root"), (added.Language, added.Code, added.Value, added.CreateUser));

        var edit = await api.Post("EditMultiLanguage", new { operation = "edit", data = new { id = "t1", language = "fr", code = "hello", value = "salut", rowVersion = added.RowVersion } });
        Assert.Equal(HttpStatusCode.OK, edit.Status);
        var edited = Row("t1");
        Assert.Equal(("salut", "root"), (edited.Value, edited.UpdateUser));
        // A successful edit sets UpdateUser and issues a new RowVersion.
        Assert.NotEqual(added.RowVersion, edited.RowVersion);

        Assert.Equal(HttpStatusCode.OK, (await api.Post("EditMultiLanguage", new { operation = "del", ids = "t1" })).Status);
        Assert.Null(Row("t1"));
    }

    [Fact]
    public async Task Stale_row_version_and_empty_fields_are_refused_with_translated_text()
    {
        api.Seed(new MultiLanguage { Id = "t2", Language = "fr", Code = "bye", Value = "au revoir" },
            new MultiLanguage { Id = "t3", Language = "xx", Code = "error.msg.ValueCanNotBeNull", Value = "Value needed" });

        // rowVersion old does not match the stored version, so the edit is refused and the value
        // stays.
        var stale = await api.Post("EditMultiLanguage", new { operation = "edit", data = new { id = "t2", language = "fr", code = "bye", value = "salut", rowVersion = "old" } });
        Assert.Equal(HttpStatusCode.BadRequest, stale.Status);
        Assert.Equal("au revoir", Row("t2").Value);

        // A value of only a space counts as empty. The refusal message is the text of row t3, code
        // error.msg.ValueCanNotBeNull, in language xx.
        var empty = await api.Post("EditMultiLanguage", new { operation = "add", data = new { language = "fr", code = "x", value = " " } }, language: "xx");
        Assert.Equal((HttpStatusCode.BadRequest, "Value needed"), (empty.Status, empty.Message));
        // An empty language is refused as well.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("EditMultiLanguage", new { operation = "add", data = new { language = "", code = "x", value = "v" } })).Status);
    }

    [Fact]
    public async Task Upload_adds_only_missing_codes_and_stores_english_as_en()
    {
        api.Seed(new MultiLanguage { Id = "t4", Language = "en", Code = "Title", Value = "Title" });

        // EN-gb is stored as en. title matches the existing Title without regard to case, so only
        // Greet is added and Title keeps its value.
        var upload = await api.Post("UploadMultiLanguage", new { data = new { lang = "EN-gb", message = new Dictionary<string, string> { ["title"] = "changed", ["Greet"] = "Hello" } } });

        Assert.Equal(HttpStatusCode.OK, upload.Status);
        var english = api.Use(db => db.MultiLanguages.Where(f => f.Language == "en").ToDictionary(f => f.Code, f => f.Value));
        Assert.Equal(new Dictionary<string, string> { ["Title"] = "Title", ["Greet"] = "Hello" }, english);
        // An upload with no messages is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("UploadMultiLanguage", new { data = new { lang = "en", message = new { } } })).Status);
    }

    [Fact]
    public async Task Export_writes_csv_with_translated_headers_and_needs_the_export_right()
    {
        api.Seed(new MultiLanguage { Id = "t5", Language = "de", Code = "MultiLanguage.Code", Value = "Schlüssel" },
            new MultiLanguage { Id = "t6", Language = "de", Code = "yes", Value = "ja, \"gern\"" });

        var export = await api.Post("ExportMultiLanguage", new { filters = """[{"field":"Code","operator":"eq","value":"yes"}]""" }, language: "de");

        Assert.Equal(HttpStatusCode.OK, export.Status);
        var lines = export.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Only MultiLanguage.Code has a de row, so it becomes Schlüssel while the other headers
        // stay as codes.
        Assert.Equal("MultiLanguage.Language,Schlüssel,MultiLanguage.Value", string.Join(",", lines[0].Split(',').Take(3)));
        // The value holds a comma and quotes, so it is written in quotes with each inner quote
        // doubled: ja, "gern" becomes "ja, ""gern""". The columns run Language, Code, Value, then
        // Id.
        Assert.StartsWith("de,yes,\"ja, \"\"gern\"\"\",t6,", lines[1]);
        Assert.Equal(2, lines.Length);
        // nobody, without grants, is Forbidden to export.
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("ExportMultiLanguage", new { }, user: "nobody", roles: null)).Status);
    }
}

/// <summary>
/// On a database of its own: the English rows it uploads would change what the upload test above reads.
/// </summary>
public class EnglishTranslationTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task English_texts_uploaded_as_en_US_are_read_by_a_browsers_en_US_request()
    {
        // The en-US upload is stored under en, as the upload test shows. A request whose language
        // list starts with en-US reads that row, which turns the MultiLanguage.Code header into
        // Key.
        await api.Post("UploadMultiLanguage", new { data = new { lang = "en-US", message = new Dictionary<string, string> { ["MultiLanguage.Code"] = "Key" } } });

        var export = await api.Post("ExportMultiLanguage", new { }, language: "en-US,en;q=0.9");

        Assert.StartsWith("MultiLanguage.Language,Key,", export.Text);
    }
}
