/*
 * Maps license error codes to customer-facing text and classifies them. IsEnded marks codes the
 * service treats as a terminal license state, and IsNetwork marks connectivity failures. ForCode
 * turns any code into a message, falling back to the server's message or a generic contact note
 * for unknown codes.
 */
using System;

namespace TorriZa.Licensing
{
    /// <summary>
    /// Customer-facing messages for license activation and validation failures.
    /// </summary>
    public static class LicenseUserMessages
    {
        public const string ContactEmail = "help@license-support.example";

        public static string ActivationPrompt =>
            "Please enter your TorriZa license key to continue.";

        public static string NeedsLicenseOnExit =>
            "TorriZa needs a valid license to run. Contact " + ContactEmail + " if you need help.";

        public static string OfflineValidationExpired =>
            "We could not verify your license online. Please connect to the internet and try again, "
            + "or contact " + ContactEmail + ".";

        /// <summary>
        /// Comparison is exact and case-sensitive, and null or empty is never ended. "network" and
        /// "no_cache" are outside the set.
        /// </summary>
        public static bool IsEnded(string code)
        {
            if (string.IsNullOrEmpty(code))
                return false;

            return code == "revoked" ||
                   code == "expired" ||
                   code == "invalid_key" ||
                   code == "seat_taken" ||
                   code == "machine_mismatch" ||
                   code == "invalid_token";
        }

        /// <summary>
        /// Ignores case; null returns false.
        /// </summary>
        public static bool IsNetwork(string code)
        {
            return string.Equals(code, "network", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The switch is case-sensitive, and known codes ignore serverMessage. Unknown or null
        /// codes use serverMessage only if it is non-blank, contains no "&lt;html" and is under 200
        /// characters. For example, a 250-character message or an HTML error page falls back to the
        /// generic text.
        /// </summary>
        public static string ForCode(string code, string serverMessage = null)
        {
            switch (code)
            {
                case "revoked":
                    return "Your license is no longer active. Please contact " + ContactEmail + ".";

                case "expired":
                    return "Your license has expired. Reinstalling TorriZa does not clear saved license data on this PC. "
                           + "If your license was renewed, enter your key again below. Otherwise contact " + ContactEmail + ".";

                case "invalid_key":
                    return "That license key is not valid. Check the key and try again, or contact "
                           + ContactEmail + ".";

                case "seat_taken":
                    return "This license is already in use on another computer. Contact "
                           + ContactEmail + " to move your license.";

                case "machine_mismatch":
                    return "This license is not registered for this computer. Contact " + ContactEmail + ".";

                case "invalid_token":
                    return "Your license session has expired. Connect to the internet and start TorriZa again.";

                case "network":
                    return "We could not reach the license server. Check your internet connection and try again.";

                // A missing cache reuses the activation prompt rather than an error text.
                case "no_cache":
                    return ActivationPrompt;

                default:
                    if (!string.IsNullOrWhiteSpace(serverMessage) &&
                        !serverMessage.Contains("<html") &&
                        serverMessage.Length < 200)
                    {
                        return serverMessage;
                    }

                    return "Your license could not be verified. Please contact " + ContactEmail + ".";
            }
        }
    }
}
