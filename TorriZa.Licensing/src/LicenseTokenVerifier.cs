using System.IO;

namespace TorriZa.Licensing
{
    /// <summary>
    /// Keeps the license API's public key beside the license cache.
    /// </summary>
    public class LicenseTokenVerifier
    {
        private static string PublicKeyPath
        {
            get { return Path.Combine(LicenseCache.Folder, "public_key.pem"); }
        }

        public bool HasPublicKey()
        {
            return File.Exists(PublicKeyPath);
        }

        public void SavePublicKey(string pem)
        {
            Directory.CreateDirectory(LicenseCache.Folder);
            File.WriteAllText(PublicKeyPath, pem);
        }
    }
}
