/*
 * Restores saved portfolio settings by trying several stores in a fixed order, and records which
 * store supplied the result. GetWithLocalCacheFallback first tries the settings store and then the
 * local cache through TryLoadFromTorriZaDatFiles. If neither is complete,
 * TryLoadFromAppPortalLegacySources scans SQLite databases under LocalLow, reading each Cache row
 * by SQL and falling back to a raw byte scan, and then tries a fixed list of older .dat files. A
 * complete legacy hit is written back through Set; otherwise the base Get(timeout) is called. The
 * LastRestore* properties are shared state that each successful branch overwrites, so read them
 * right after the call they describe.
 */
namespace SectorRotationApp.Application.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;


    using SectorRotationApp.Interfaces;

    using System.Data.SQLite;

    /// <summary>
    /// Restores saved portfolio lists from the current TorriZa files, else from older App
    /// Portal SQLite caches and legacy .dat copies, and records which source won in the
    /// LastRestore* properties.
    /// </summary>
    internal class PortfolioAppSettingsProvider : SettingsProvider<PortfolioAppSettings>
    {
        /// <summary>
        /// Only GetWithLocalCacheFallback changes this: it resets it to false on entry and sets it
        /// to true after a legacy import. The other Try* methods leave it as it was.
        /// </summary>
        public bool LastRestoreUsedLegacySource { get; private set; }

        /// <summary>
        /// Path of the store that supplied the last successful restore, set through
        /// RecordRestoreSource; it is null after the Default branch.
        /// </summary>
        public string LastRestoreSourcePath { get; private set; }

        /// <summary>
        /// Holds TorriZaSettings, TorriZaCacheDat, LegacyPortfolioDat, SQLiteMainDb,
        /// SQLiteDataCacheDb, SQLiteLegacyDb or Default, as written by RecordRestoreSource.
        /// </summary>
        public string LastRestoreSourceKind { get; private set; }

        /// <summary>
        /// Cleared at the start of each legacy attempt. It is filled only when SQLite candidates
        /// were found but none gave a complete payload, so it stays null when no database file
        /// exists.
        /// </summary>
        public string LastRestoreFailureDetail { get; private set; }

        /// <summary>
        /// Serves both as the settings-store key and as the objectId looked up in legacy SQLite
        /// Cache tables.
        /// </summary>
        public override string Key => "PortfolioAppSettings";

        /// <summary>
        /// Tries SQLite databases first and then each legacy .dat path in order, stopping at the
        /// first hit; returns false with data null when nothing qualifies.
        /// </summary>
        public bool TryLoadFromAppPortalLegacySources(out PortfolioAppSettings data)
        {
            LastRestoreFailureDetail = null;
            Trace.WriteLine("Portfolio restore: trying App Portal legacy sources (LocalLow SQLite first).", "INFO");

            // TryGetFromLegacySqliteCache applies IsCompleteEnoughForRestore itself, so a SQLite
            // hit here is already complete.
            if (TryGetFromLegacySqliteCache(out data))
            {
                return true;
            }

            foreach (string legacyPath in GetLegacyPortfolioCandidatePaths())
            {
                if (!File.Exists(legacyPath))
                {
                    Trace.WriteLine("Portfolio restore: legacy .dat not found: " + legacyPath, "INFO");
                    continue;
                }

                // .dat files are accepted on HasSavedPortfolios, a different test from the SQLite
                // path; GetWithLocalCacheFallback applies the completeness check afterwards.
                if (TryReadPortfolioFile(legacyPath, out data) &&
                    PortfolioAppSettings.HasSavedPortfolios(data))
                {
                    RecordRestoreSource(legacyPath, "LegacyPortfolioDat");

                    return true;
                }

                Trace.WriteLine("Portfolio restore: legacy .dat skipped (empty/invalid): " + legacyPath, "INFO");
            }

            // Reset because a file that parsed but had no saved portfolios leaves a non-null value
            // in data.
            data = null;

            Trace.WriteLine("Portfolio restore: no App Portal legacy source (LocalLow SQLite or legacy .dat).", "INFO");

            return false;
        }

        /// <summary>
        /// Tries the settings store with a 20-second timeout, then the local cache, accepting each
        /// only when IsCompleteEnoughForRestore passes. The recorded path is the fixed file path
        /// for that store under ApplicationData, not a path read from the store.
        /// </summary>
        public bool TryLoadFromTorriZaDatFiles(out PortfolioAppSettings data)
        {
            if (TryGetFromSettingsStore(this.Key, TimeSpan.FromSeconds(20), out data) &&
                PortfolioAppSettings.IsCompleteEnoughForRestore(data))
            {
                RecordRestoreSource(GetTorriZaSettingsDatPath(), "TorriZaSettings");

                return true;
            }

            if (TryGetFromLocalCache(this.Key, out data) &&
                PortfolioAppSettings.IsCompleteEnoughForRestore(data))
            {
                RecordRestoreSource(GetTorriZaCacheDatPath(), "TorriZaCacheDat");

                return true;
            }

            // Cleared so that a parsed but incomplete value is not handed back on failure.
            data = null;

            return false;
        }

        /// <summary>
        /// Cache-only lookup with legacy sources ahead of the TorriZa files. This order is the
        /// reverse of GetWithLocalCacheFallback.
        /// </summary>
        public bool TryGetCachedOnly(out PortfolioAppSettings data)
        {
            if (TryLoadFromAppPortalLegacySources(out data))
            {
                return true;
            }

            return TryLoadFromTorriZaDatFiles(out data);
        }

        /// <summary>
        /// Unlike the other loaders, this applies no completeness check and records no restore
        /// source.
        /// </summary>
        public bool TryGetSettingsOnly(out PortfolioAppSettings data)
        {
            return TryGetFromSettingsStore(this.Key, TimeSpan.FromSeconds(20), out data);
        }

        /// <summary>
        /// Startup load. Order: complete TorriZa data, then a complete legacy import, then
        /// Get(timeout). Source properties are reset first so the values left after the call
        /// describe this call only.
        /// </summary>
        public PortfolioAppSettings GetWithLocalCacheFallback(TimeSpan timeout)
        {
            // Holds the data of whichever branch returns, not only legacy data.
            PortfolioAppSettings legacyData;

            LastRestoreUsedLegacySource = false;
            LastRestoreSourcePath = null;
            LastRestoreSourceKind = null;

            Trace.WriteLine("Portfolio restore (startup): using TorriZa .dat when complete; legacy import only if missing.", "INFO");

            if (TryLoadFromTorriZaDatFiles(out legacyData))
            {
                Trace.WriteLine("Portfolio load (startup): Kind=" + LastRestoreSourceKind + ", Path=" + LastRestoreSourcePath, "INFO");

                return legacyData;
            }

            Trace.WriteLine("Portfolio restore (startup): no complete TorriZa .dat; trying App Portal legacy sources.", "INFO");

            // Completeness is checked again because legacy .dat files are accepted on
            // HasSavedPortfolios alone.
            if (TryLoadFromAppPortalLegacySources(out legacyData) &&
                PortfolioAppSettings.IsCompleteEnoughForRestore(legacyData))
            {
                Trace.WriteLine(
                    "Portfolio restore (startup): imported legacy source once. Kind=" +
                    LastRestoreSourceKind + ", Path=" + LastRestoreSourcePath, "INFO");
                // Writes the imported data back through Set so the next startup finds it in
                // TorriZa storage and does not import it again.
                this.Set(legacyData);
                // Set only after the write succeeds, so if Set throws the flag stays false.
                this.LastRestoreUsedLegacySource = true;

                return legacyData;
            }

            // Reached when no branch yields complete data. The Default kind with a null path is
            // recorded whatever the base Get returns.
            PortfolioAppSettings fallback = this.Get(timeout);

            this.RecordRestoreSource(null, "Default");

            Trace.WriteLine(
                "Portfolio restore (startup): no complete legacy or TorriZa portfolios; caller will use defaults.", "INFO");

            return fallback;
        }

        /// <summary>
        /// Fixed path recorded for the settings-store branch; it is only reported here, never read.
        /// </summary>
        private static string GetTorriZaSettingsDatPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorriZa",
                "Settings",
                "PortfolioAppSettings.dat");
        }

        private static string GetTorriZaCacheDatPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TorriZa",
                "Cache",
                "PortfolioAppSettings.dat");
        }

        /// <summary>
        /// Writes both properties together so that kind and path always describe the same source.
        /// </summary>
        private void RecordRestoreSource(string path, string kind)
        {
            this.LastRestoreSourcePath = path;
            this.LastRestoreSourceKind = kind;

            Trace.WriteLine("Portfolio restore source: Kind=" + kind + ", Path=" + (path ?? "(none)"), "INFO");
        }

        /// <summary>
        /// The defaults hold the id list "1" with a count of "0", and every other list is empty.
        /// </summary>
        protected override PortfolioAppSettings GetDefaultSettings()
        {
            return new PortfolioAppSettings
                   {
                       PortfolioIds = "1",
                       PortfolioCount = "0",
                       PortfolioTickers = "",
                       PortfolioBenchmarks = "",
                       PortfolioNames = "",
                       PortfolioTickerNames = "",
                       PortfolioGroup = "",
                       IsDefaultId = "",
                       PortfolioCurrencies = "",
                       PortfolioIsDailies = "",
                       PortfolioIsRelatives = "",
                       PortfolioSorts = "",
                       PortfolioIsAutoUpdateables = "",
                   };
        }

        /// <summary>
        /// Order matters, because the first existing file that parses and has saved portfolios
        /// wins. ApplicationData folders come before LocalApplicationData ones, and Cache comes
        /// before Settings within each folder.
        /// </summary>
        private static string[] GetLegacyPortfolioCandidatePaths()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            return new[]
                   {
                       Path.Combine(appData, "SectorRotationApp", "Cache", "PortfolioAppSettings.dat"),
                       Path.Combine(appData, "SectorRotationApp", "Settings", "PortfolioAppSettings.dat"),
                       Path.Combine(appData, "Sector Rotation App", "Cache", "PortfolioAppSettings.dat"),
                       Path.Combine(appData, "Sector Rotation App", "Settings", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "TorriZa", "Cache", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "TorriZa", "Settings", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "SectorRotationApp", "Cache", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "SectorRotationApp", "Settings", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "Sector Rotation App", "Cache", "PortfolioAppSettings.dat"),
                       Path.Combine(localAppData, "Sector Rotation App", "Settings", "PortfolioAppSettings.dat"),
                   };
        }

        /// <summary>
        /// Returns false with settings null for a missing file, an empty or whitespace-only file, a
        /// parse that returns null, or any exception, including one thrown by FromString.
        /// </summary>
        private static bool TryReadPortfolioFile(string path, out PortfolioAppSettings settings)
        {
            settings = null;

            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }

                string data = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(data))
                {
                    return false;
                }

                settings = PortfolioAppSettings.FromString(data);

                return settings != null;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed reading legacy portfolio file '" + path + "': " + ex.Message, "WARN");

                return false;
            }
        }

        /// <summary>
        /// Walks the candidate databases in scan order and returns the first complete payload. It
        /// keeps the last path, the last SQLite error and the last incompleteness note it saw, so
        /// the failure detail reflects the latest candidate with each kind of problem, not the
        /// first.
        /// </summary>
        private bool TryGetFromLegacySqliteCache(out PortfolioAppSettings settings)
        {
            settings = null;

            string lastSqliteAdoError = null;
            string lastPath = null;
            string lastIncompleteDetail = null;
            // Separates "no database found", which leaves the failure detail null, from "found but
            // unusable".
            bool sawLegacyDb = false;

            foreach (string dbPath in GetLegacySqliteCandidatePaths())
            {
                sawLegacyDb = true;
                lastPath = dbPath;

                Trace.WriteLine("Portfolio restore: trying Cache table in " + dbPath, "INFO");
                if (!TryReadPortfolioPayloadFromDb(dbPath, this.Key, out string payload, out string readMethod, out string sqliteAdoError) ||
                    string.IsNullOrWhiteSpace(payload))
                {
                    if (!string.IsNullOrWhiteSpace(sqliteAdoError))
                    {
                        lastSqliteAdoError = sqliteAdoError;
                    }

                    Trace.WriteLine("Portfolio restore: no PortfolioAppSettings in " + dbPath, "INFO");

                    continue;
                }

                // A non-empty read is not enough, because a payload found by the binary scan can
                // be cut short; only a payload that passes the completeness check is accepted.
                PortfolioAppSettings candidate = PortfolioAppSettings.FromString(payload);
                if (!PortfolioAppSettings.IsCompleteEnoughForRestore(candidate))
                {
                    lastIncompleteDetail = $"incomplete payload ({payload.Length} chars, read={readMethod})";
                    Trace.WriteLine("Portfolio restore: " + lastIncompleteDetail + " in " + dbPath, "WARN");

                    // An incomplete payload may come from the binary scan after SQL failed, so the
                    // SQL error is kept for the failure detail.
                    if (!string.IsNullOrWhiteSpace(sqliteAdoError))
                    {
                        lastSqliteAdoError = sqliteAdoError;
                    }

                    continue;
                }

                string fileName = Path.GetFileName(dbPath);
                // The comparison ignores case. For example, a path ending in Main.db gives
                // SQLiteMainDb and one ending in datacache.DB gives SQLiteDataCacheDb.
                string sourceKind = string.Equals(fileName, "main.db", StringComparison.OrdinalIgnoreCase)
                    ? "SQLiteMainDb"
                    : string.Equals(fileName, "DataCache.db", StringComparison.OrdinalIgnoreCase)
                        ? "SQLiteDataCacheDb"
                        : "SQLiteLegacyDb";

                Trace.WriteLine("Portfolio restore: read via " + readMethod + " from " + dbPath, "INFO");
                this.RecordRestoreSource(dbPath, sourceKind);

                settings = candidate;

                return true;
            }

            if (sawLegacyDb)
            {
                this.LastRestoreFailureDetail = BuildLegacySqliteFailureDetail(
                    lastPath,
                    lastSqliteAdoError,
                    lastIncompleteDetail);
            }

            Trace.WriteLine("Portfolio restore: no usable SQLite legacy database found under __AppData__.", "INFO");

            return false;
        }

        /// <summary>
        /// Checks in this order: an interop load failure, then any other SQLite error, then an
        /// incomplete payload, then a generic message. A null or blank path is reported as Main.db.
        /// </summary>
        private static string BuildLegacySqliteFailureDetail(
            string dbPath,
            string sqliteAdoError,
            string incompleteDetail)
        {
            string dbName = string.IsNullOrWhiteSpace(dbPath)
                ? "Main.db"
                : Path.GetFileName(dbPath);

            // For example, an error containing "SQLite.Interop" selects the reinstall message, and
            // the raw error is appended after "Details:".
            if (IsSqliteInteropLoadFailure(sqliteAdoError))
            {
                return
                    "Found App Portal " + dbName +
                    " but could not open it: SQLite.Interop.dll is missing or failed to load. " +
                    "Reinstall or update TorriZa so the install includes x86\\SQLite.Interop.dll next to the app. " +
                    "Details: " + sqliteAdoError;
            }

            if (!string.IsNullOrWhiteSpace(sqliteAdoError))
            {
                return
                    "Found App Portal " + dbName +
                    " but SQLite could not read PortfolioAppSettings. Details: " + sqliteAdoError;
            }

            if (!string.IsNullOrWhiteSpace(incompleteDetail))
            {
                return
                    "Found App Portal " + dbName +
                    " but the portfolio data was incomplete (" + incompleteDetail +
                    "). SQLite ADO is required for full App Portal payloads; a binary scan alone is not enough.";
            }

            return
                "Found App Portal " + dbName +
                " under LocalLow, but it did not contain usable PortfolioAppSettings data.";
        }

        /// <summary>
        /// A case-insensitive substring match for either marker; a null or blank error never
        /// matches.
        /// </summary>
        private static bool IsSqliteInteropLoadFailure(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                return false;
            }

            return error.IndexOf("SQLite.Interop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   error.IndexOf("0x8007007E", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// For each root, all main.db files are queued before any DataCache.db file, each group
        /// newest first, so a newer DataCache.db still comes after an older main.db. The log lists
        /// at most 10 and 5 names, but every match is returned.
        /// </summary>
        private static IEnumerable<string> GetLegacySqliteCandidatePaths()
        {
            // Environment.SpecialFolder has no LocalLow entry, so the path is built from the user
            // profile.
            string localLow = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");
            List<string> paths = new List<string>();

            foreach (string root in GetTalrotroAppDataRoots(localLow))
            {
                Trace.WriteLine("Portfolio restore scan root: " + root, "INFO");

                List<string> mainDbs = FindAllMatchingDbsUnderRoot(root, "main.db");
                Trace.WriteLine($"Portfolio restore scan: found {mainDbs.Count} main.db file(s) under {root}", "INFO");
                LogDbCandidates(mainDbs, 10);
                paths.AddRange(mainDbs);

                List<string> dataCacheDbs = FindAllMatchingDbsUnderRoot(root, "DataCache.db");
                Trace.WriteLine($"Portfolio restore scan: found {dataCacheDbs.Count} DataCache.db file(s) under {root}", "INFO");
                LogDbCandidates(dataCacheDbs, 5);
                paths.AddRange(dataCacheDbs);
            }

            if (paths.Count == 0)
            {
                Trace.WriteLine("Portfolio restore scan: no main.db or DataCache.db under LocalLow __AppData__.", "INFO");
            }

            return paths;
        }

        /// <summary>
        /// Both casings are checked. On a case-insensitive file system both name the same folder,
        /// and the case-insensitive Any drops the duplicate so that root is scanned once.
        /// </summary>
        private static IEnumerable<string> GetTalrotroAppDataRoots(string localLow)
        {
            List<string> roots = new List<string>();

            foreach (string talrotroFolder in new[] { "talrotro", "Talrotro" })
            {
                string candidate = Path.Combine(localLow, talrotroFolder, "data", "__AppData__");
                if (!Directory.Exists(candidate))
                {
                    continue;
                }

                if (!roots.Any(r => string.Equals(r, candidate, StringComparison.OrdinalIgnoreCase)))
                {
                    roots.Add(candidate);
                }
            }

            return roots;
        }

        /// <summary>
        /// Enumerates every file recursively and keeps those whose name matches, ignoring case.
        /// ToList runs inside the try, so any error while enumerating, such as an unreadable
        /// subfolder, drops the whole root and returns an empty list.
        /// </summary>
        private static List<string> FindAllMatchingDbsUnderRoot(string root, string fileName)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    Trace.WriteLine("Portfolio restore scan: directory missing: " + root, "INFO");

                    return new List<string>();
                }

                return Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
                    .Where(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(GetFileLastWriteTimeSafeUtc)
                    .ToList();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Legacy db scan failed for '" + root + "' (" + fileName + "): " + ex.Message, "WARN");

                return new List<string>();
            }
        }

        /// <summary>
        /// For example, 12 matches with maxLogged 10 logs ten names and then "... and 2 more".
        /// </summary>
        private static void LogDbCandidates(IList<string> matches, int maxLogged)
        {
            foreach (string candidate in matches.Take(maxLogged))
            {
                Trace.WriteLine(
                    $"  candidate: {candidate} (LastWriteUtc={GetFileLastWriteTimeSafeUtc(candidate):u})", "INFO");
            }

            if (matches.Count > maxLogged)
            {
                Trace.WriteLine($"  ... and {matches.Count - maxLogged} more", "INFO");
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue on any error, so such a file sorts last in newest-first order
        /// instead of stopping the sort.
        /// </summary>
        private static DateTime GetFileLastWriteTimeSafeUtc(string path)
        {
            try
            {
                return File.GetLastWriteTimeUtc(path);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Tries SQL first and uses the binary scan only if SQL fails or returns a blank value.
        /// sqliteAdoError keeps the SQL error even when the scan then succeeds, so callers can
        /// still report it.
        /// </summary>
        private static bool TryReadPortfolioPayloadFromDb(string dbPath, string objectId, out string payload, out string readMethod, out string sqliteAdoError)
        {
            payload = null;
            readMethod = null;
            sqliteAdoError = null;

            if (!File.Exists(dbPath))
            {
                return false;
            }

            if (TryReadPortfolioPayloadViaSqliteAdo(dbPath, objectId, out payload, out sqliteAdoError))
            {
                readMethod = "SQLite";

                return true;
            }

            if (TryReadPortfolioPayloadViaBinaryScan(dbPath, objectId, out payload))
            {
                readMethod = "BinaryScan";

                return true;
            }

            return false;
        }

        private static bool TryReadPortfolioPayloadViaSqliteAdo(string dbPath, string objectId, out string payload, out string errorMessage)
        {
            payload = null;
            errorMessage = null;

            try
            {
                // The read-only connection means that reading a legacy cache does not write to it.
                string connectionString = string.Format(
                    CultureInfo.InvariantCulture,
                    "Data Source={0};Version=3;Read Only=True;",
                    dbPath);

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();

                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        // The objectId is bound as a parameter. ExecuteScalar returns the first
                        // row's data value, or null when no row matches, and null leaves payload
                        // null.
                        command.CommandText = "SELECT data FROM Cache WHERE objectId = @objectId";
                        command.Parameters.AddWithValue("@objectId", objectId);

                        object value = command.ExecuteScalar();
                        // A BLOB column value is decoded as UTF-8; other non-string values are
                        // converted with ToString. DBNull gives an empty string and so counts as a miss.
                        payload = value as string ?? (value is byte[] blob ? Encoding.UTF8.GetString(blob) : value?.ToString());
                    }
                }

                // A whitespace-only value counts as a miss with no error, so the caller goes on to
                // the binary scan.
                return !string.IsNullOrWhiteSpace(payload);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                Trace.WriteLine("SQLite read failed for '" + dbPath + "': " + ex.Message, "WARN");

                return false;
            }
        }

        /// <summary>
        /// Used when SQL cannot give a payload. It decodes the whole file as UTF-8 text and finds
        /// the key. It then finds the first "PortfolioIds:" at or after the key and walks the raw
        /// bytes from that index until a zero byte.
        /// </summary>
        private static bool TryReadPortfolioPayloadViaBinaryScan(string dbPath, string objectId, out string payload)
        {
            payload = null;

            try
            {
                byte[] bytes = File.ReadAllBytes(dbPath);
                if (bytes.Length == 0)
                {
                    return false;
                }

                var asUtf8 = Encoding.UTF8.GetString(bytes);
                var keyIndex = asUtf8.IndexOf(objectId, StringComparison.Ordinal);
                // When the key is absent, the search starts at offset 0, so a "PortfolioIds:" text
                // anywhere in the file is accepted.
                var searchStart = keyIndex >= 0 ? keyIndex : 0;
                var payloadIndex = asUtf8.IndexOf("PortfolioIds:", searchStart, StringComparison.Ordinal);

                if (payloadIndex < 0)
                {
                    return false;
                }

                var endIndex = payloadIndex;
                // Stops at the first zero byte or at the end of the file; the zero byte itself is
                // not part of the payload.
                while (endIndex < bytes.Length && bytes[endIndex] != 0)
                {
                    endIndex++;
                }

                payload = Encoding.UTF8.GetString(bytes, payloadIndex, endIndex - payloadIndex).Trim();

                // Rejects a slice that is blank or that no longer begins with the prefix after
                // trimming, and sets payload back to null.
                if (string.IsNullOrWhiteSpace(payload) ||
                    !payload.StartsWith("PortfolioIds:", StringComparison.Ordinal))
                {
                    payload = null;

                    return false;
                }

                // This only logs a warning: a short payload without "PortfolioTickers:" is still
                // returned, and the caller's completeness check decides whether it is used.
                if (payload.Length < 500 &&
                    payload.IndexOf("PortfolioTickers:", StringComparison.Ordinal) < 0)
                {
                    Trace.WriteLine($"Binary scan: truncated legacy payload ({payload.Length} chars) in {dbPath}; use SQLite ADO.", "WARN");
                }

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Binary scan read failed for '" + dbPath + "': " + ex.Message, "WARN");

                return false;
            }
        }
    }
}
