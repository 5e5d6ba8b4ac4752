namespace TorriZa.Licensing
{
    /// <summary>
    /// Body of a successful activate or validate answer; names as the API sends them.
    /// </summary>
    public class ApiLicenseResponse
    {
        public string token { get; set; }
        public string licenseExpiresAtUtc { get; set; }
        public string tokenExpiresAtUtc { get; set; }
    }
}
