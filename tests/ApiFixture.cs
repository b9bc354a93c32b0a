/*
 * Runs the example host in memory for the API tests. Each fixture instance uses its own SQLite
 * file in the temp folder, and the named "sso" HttpClient is routed to an in-process handler; a
 * test sets that handler's reply and reads the last request it received. Post signs a request in
 * through the X-User-Id and X-User-Roles headers and wraps the answer in a Reply, which reads the
 * data, message and grid page out of the JSON. Seed and Use reach the database, each through a
 * scope of its own, and Dispose deletes the file once the host is down.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Evrerel.EF.Core.Stores;

namespace Evrerel.Api.Tests;

/// <summary>
/// The example host on a SQLite file of its own, with the "sso" client answered by Sso.
/// </summary>
public sealed class ApiFixture : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID for each fixture keeps test classes from sharing rows. The "N" format gives 32
    /// hex digits with no dashes, which keeps the file name plain.
    /// </summary>
    private readonly string dbPath = Path.Combine(Path.GetTempPath(), $"evrerel-test-{Guid.NewGuid():N}.db");

    public SsoHandler Sso { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // Replaces the SystemDb connection string, which the host's SQLite registration reads, so
        // the host uses this fixture's file.
        builder.UseSetting("ConnectionStrings:SystemDb", $"Data Source={dbPath}");
        // ConfigureTestServices is applied after the host's own registrations, so every call made
        // through the "sso" client reaches Sso.
        builder.ConfigureTestServices(services => services.AddHttpClient("sso").ConfigurePrimaryHttpMessageHandler(() => Sso));
    }

    /// <summary>
    /// Posts the body to api/System/action as the user (no user: not signed in).
    /// </summary>
    public async Task<Reply> Post(string action, object body = null, string user = "root", string roles = "admin", string language = null)
    {
        // A missing body is sent as an empty JSON object, so an action that binds a body still
        // receives one.
        var request = new HttpRequestMessage(HttpMethod.Post, $"api/System/{action}") { Content = JsonContent.Create(body ?? new { }) };
        // When user is null no identity headers are sent, so the request is not signed in and
        // [Authorize] answers 401.
        if (user != null)
        {
            request.Headers.Add("X-User-Id", user);
            // A null roles value is sent as an empty header, which gives a signed-in user with no
            // role claims.
            request.Headers.Add("X-User-Roles", roles ?? "");
        }
        if (language != null)
        {
            request.Headers.Add("Accept-Language", language);
        }
        // The status and body are both captured whatever the status, so tests can assert on 400,
        // 401 and 403 answers.
        var response = await CreateClient().SendAsync(request);
        return new Reply(response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// All rows are added and saved in one SaveChanges. The count it returns only satisfies Use's
    /// signature.
    /// </summary>
    public void Seed(params object[] rows) => Use(db =>
    {
        db.AddRange(rows);
        return db.SaveChanges();
    });

    public T Use<T>(Func<SystemDbContext, T> work)
    {
        // The scope disposes the context when work returns, so any query inside work must be
        // materialised before it returns.
        using var scope = Services.CreateScope();
        return work(scope.ServiceProvider.GetRequiredService<SystemDbContext>());
    }

    protected override void Dispose(bool disposing)
    {
        // Clearing the pools after the host is disposed releases any pooled connection that would
        // keep the file open during the delete.
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(dbPath);
    }
}

public record Reply(HttpStatusCode Status, string Text)
{
    /// <summary>
    /// Parses Text again on every read; a reply that is not JSON throws here.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Text).RootElement;

    public JsonElement Data => Json.GetProperty("data");

    public string Message => Json.GetProperty("message").GetString();

    /// <summary>
    /// The rows of a grid page.
    /// </summary>
    public List<JsonElement> Rows => Data.GetProperty("result").EnumerateArray().ToList();

    /// <summary>
    /// This is the count of all matching rows, not of the page: PageAsync counts the query before
    /// it applies Skip and Take.
    /// </summary>
    public int Total => Data.GetProperty("page").GetProperty("total").GetInt32();
}

/// <summary>
/// Answers every request with the current Status and Body and stores the request in Last, so a test
/// can check the method, URI and headers that were sent.
/// </summary>
public sealed class SsoHandler : HttpMessageHandler
{
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
    public string Body { get; set; } = "[]";
    public HttpRequestMessage Last { get; private set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Last = request;
        return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent(Body) });
    }
}

/// <summary>
/// Rows to seed.
/// </summary>
public static class Rows
{
    /// <summary>
    /// Code and MenuName are derived from the id: for example, id "aL1" gives "page.aL1" and
    /// "menu.aL1", and the tests compare against these values.
    /// </summary>
    public static LeftMenu Menu(string id, string parent, bool leaf, int pageIndex = 1, bool enabled = true, bool oa = false)
        => new() { Id = id, Code = $"page.{id}", MenuName = $"menu.{id}", ParentMenuId = parent, IsLeaf = leaf, PageIndex = pageIndex, Enabled = enabled, IsOa = oa };

    public static SystemUser User(string id, bool enabled = true)
        => new() { Id = id, UserName = id, DisplayName = $"Name {id}", Email = $"{id}@example.com", Enabled = enabled };
}
