/*
 * Success or failure of a single license operation. Ok carries no message or code, while Fail
 * carries a user-facing message and an optional code that callers branch on.
 */
namespace TorriZa.Licensing
{
    public class LicenseResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorCode { get; set; }

        public static LicenseResult Ok()
        {
            return new LicenseResult { Success = true };
        }

        public static LicenseResult Fail(string message, string code = null)
        {
            return new LicenseResult { Success = false, ErrorMessage = message, ErrorCode = code };
        }
    }
}
