// Stand-in for the host's licence service: no licence can be verified here, so there is no current
// licence and every licence text is refused. The request code is computed from this machine.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Evrerel.Interfaces;

namespace Stubs
{
    public class LicenseService : ILicenseService
    {
        public object CurrentLicense => null;

        public string GetHardwareInfo()
        {
            var machine = $"{Environment.MachineName}|{RuntimeInformation.OSDescription}|{Environment.ProcessorCount}";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)))[..32];
        }

        public object ParseLicense(string license) => throw Refused();

        public int Save(string systemCatalogId, string license) => throw Refused();

        public void ResetCache()
        {
        }

        private static InvalidOperationException Refused() => new("The licence is refused: no licence can be verified on this installation.");
    }
}
