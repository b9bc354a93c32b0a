namespace Evrerel.Services.Cloud
{
    /// <summary>
    /// The licence server; the host hands in the implementation.
    /// </summary>
    public interface ICloudClient
    {
        /// <summary>
        /// Asks for a licence for the request code; returns the reply's JSON text,
        /// {"success": true|false, "data": "the licence or the reason"}.
        /// </summary>
        Task<string> GetLicenseAsync(string requestId);
    }
}
