namespace Evrerel.Interfaces
{
    /// <summary>
    /// The licence of this installation; the host hands in the implementation.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// The request code of this machine, sent when a licence is requested.
        /// </summary>
        string GetHardwareInfo();

        /// <summary>
        /// The licence in force, or null.
        /// </summary>
        object CurrentLicense { get; }

        /// <summary>
        /// Reads a licence text; throws when it is not valid.
        /// </summary>
        object ParseLicense(string license);

        /// <summary>
        /// Stores a licence text for a system catalog; returns the rows saved, and throws when it is
        /// not valid.
        /// </summary>
        int Save(string systemCatalogId, string license);

        void ResetCache();
    }
}
