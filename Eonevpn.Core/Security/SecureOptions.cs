/*
 * Startup values passed to SecureSettings.Initialize. BrandName names the settings file, AdmURL is
 * the API base URL, and Entropy and Scope are handed to ProtectedData.
 */
using System.Security.Cryptography;

namespace Eonevpn.Core.Security
{
    public class SecureOptions
    {
        public string BrandName { get; set; }
        public string HomeURL { get; set; }
        public string AdmURL { get; set; }
        public byte[] Entropy { get; set; }
        public DataProtectionScope Scope { get; set; }
        public string DefaultConnectSelected { get; set; }
        public string DefaultDisConnectSelected { get; set; }
        public string AppVersion { get; set; }
    }
}
