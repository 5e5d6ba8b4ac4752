using System;

namespace TorriZa.Licensing
{
    /// <summary>
    /// The license saved on this PC after the last successful activation or validation.
    /// </summary>
    public class CachedLicense
    {
        public string LicenseKey { get; set; }
        public string MachineId { get; set; }
        public string Token { get; set; }
        public DateTime LicenseExpiresAtUtc { get; set; }
        public DateTime TokenExpiresAtUtc { get; set; }
        public DateTime LastSuccessfulValidateUtc { get; set; }
    }
}
