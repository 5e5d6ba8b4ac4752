using System;

namespace TorriZa.Licensing
{
    /// <summary>
    /// A refusal from the license API (its code and message and the HTTP status), or Code
    /// "network" when the API could not be reached.
    /// </summary>
    public class LicenseApiException : Exception
    {
        public LicenseApiException(string code, string message, int statusCode, string webStatus)
            : base(message)
        {
            Code = code;
            StatusCode = statusCode;
            WebStatus = webStatus;
        }

        public string Code { get; private set; }
        public int StatusCode { get; private set; }
        public string WebStatus { get; private set; }
    }
}
