using System;

namespace TorriZa.Licensing
{
    /// <summary>
    /// Where the license API is and how often and how long the desktop checks it.
    /// </summary>
    public static class LicenseConfig
    {
        /// <summary>Read on each use, so TORRIZA_LICENSE_API_URL set before the service is built applies.</summary>
        public static string ApiBaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("TORRIZA_LICENSE_API_URL");
                return string.IsNullOrWhiteSpace(url) ? "https://api.license-service.example" : url.Trim();
            }
        }

        public static readonly TimeSpan ValidateInterval = TimeSpan.FromHours(4);

        public static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
    }
}
