/*
 * Holds the outcome of the startup license check, built by three factories. Allowed carries the
 * cache. RequireActivation carries a message, defaulting to the activation prompt, plus an
 * optional key to prefill. Blocked sets only a message and leaves both flags false.
 */
namespace TorriZa.Licensing
{
    public class LicenseCheckResult
    {
        public bool IsAllowed { get; set; }
        public bool RequiresActivation { get; set; }
        public string Message { get; set; }
        public CachedLicense Cache { get; set; }

        /// <summary>License key to pre-fill on the activation form.</summary>
        public string PrefillLicenseKey { get; set; }

        public static LicenseCheckResult Allowed(CachedLicense cache)
        {
            // Allowed is the only factory that sets Cache; the other two leave it null.
            return new LicenseCheckResult { IsAllowed = true, Cache = cache };
        }

        public static LicenseCheckResult RequireActivation(
            string message = null,
            string prefillLicenseKey = null)
        {
            // A null message becomes the activation prompt, so Message is never null here.
            return new LicenseCheckResult
            {
                RequiresActivation = true,
                Message = message ?? LicenseUserMessages.ActivationPrompt,
                PrefillLicenseKey = prefillLicenseKey
            };
        }

        public static LicenseCheckResult Blocked(string message)
        {
            return new LicenseCheckResult { Message = message };
        }
    }
}
