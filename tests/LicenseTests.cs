/*
 * Checks the licence actions on a host that can verify no licence. The request code is a stable
 * 32-digit hex value and there is no current licence. Requesting, reading or saving a licence is
 * answered with 400, and saving without role admin is answered with 403.
 */
using System.Net;

namespace Evrerel.Api.Tests;

public class LicenseTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Request_code_comes_from_the_machine_and_every_licence_is_refused()
    {
        var requestId = (await api.Post("GetRequestId")).Data.GetString();
        // The code is the first 32 hex digits of a SHA-256 hash over the machine name, OS
        // description and processor count, so it matches this pattern and is the same on every
        // call.
        Assert.Matches("^[0-9A-F]{32}$", requestId);
        Assert.Equal(requestId, (await api.Post("GetRequestId")).Data.GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, (await api.Post("GetLicense")).Data.ValueKind);

        var request = await api.Post("RequestLicense");
        Assert.Equal(HttpStatusCode.BadRequest, request.Status);
        // The licence client's refusal text includes the request id, so finding it here shows the
        // code was passed through to the client.
        Assert.Contains(requestId, request.Message);

        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("GetLicenseInfo", new { license = "KEY-1" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("UpdateLicense", new { license = "KEY-1" })).Status);
    }

    [Fact]
    public async Task Licence_update_needs_a_licence_and_role_admin()
    {
        // An empty licence gets 400 even for a user without role admin, while a non-empty licence
        // gets 403 for the same user, so input is checked before role.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("UpdateLicense", new { license = "" }, user: "clerk", roles: null)).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await api.Post("UpdateLicense", new { license = "KEY-1" }, user: "clerk", roles: null)).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Post("GetLicenseInfo", new { })).Status);
    }
}
