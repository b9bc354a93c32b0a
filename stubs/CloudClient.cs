// Stand-in for the licence server: it is not reachable from here, so every licence request is
// refused, in the reply shape RequestLicense reads.
using System.Text.Json;
using Evrerel.Services.Cloud;

namespace Stubs
{
    public class CloudClient : ICloudClient
    {
        public Task<string> GetLicenseAsync(string requestId)
            => Task.FromResult(JsonSerializer.Serialize(new { success = false, data = $"No licence server is reachable; request {requestId} is refused." }));
    }
}
