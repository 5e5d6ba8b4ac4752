using System;
using System.IO;
using System.Text.Json;

namespace TorriZa.Licensing
{
    /// <summary>
    /// The saved license, in the user's local application data under TorriZa, which a reinstall
    /// leaves alone.
    /// </summary>
    public static class LicenseCache
    {
        internal static string Folder
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                    "TorriZa",
                    "License");
            }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "license.json"); }
        }

        /// <summary>The saved license, or null when there is none or it cannot be read.</summary>
        public static CachedLicense Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;

                return JsonSerializer.Deserialize<CachedLicense>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Warn("cache_load_failed", "type=" + ex.GetType().Name + ", message=" + ex.Message);
                return null;
            }
        }

        public static void Save(CachedLicense license)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(license));
        }

        public static void Clear()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }

        /// <summary>True once the license's own expiry date has passed.</summary>
        public static bool IsLocallyExpired(CachedLicense cache)
        {
            return DateTime.UtcNow > cache.LicenseExpiresAtUtc;
        }
    }
}
