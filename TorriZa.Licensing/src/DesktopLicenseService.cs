/*
 * Decides, at startup and on demand, whether the app may run, using a locally cached license and a
 * remote license API. CheckCachedLicense loads the cache and rejects a missing cache or one from
 * another machine. It then either re-activates the same key silently when the cache is locally
 * expired, or revalidates the cache online. Before each API call, every server path makes sure the
 * token-verification public key is present, and each success is saved through SaveFromResponse,
 * which also restamps the last-successful-validate time. Network failures fall back to an offline
 * grace window measured from that timestamp, while most codes that IsEnded reports clear the
 * cache.
 */
using System;

namespace TorriZa.Licensing
{
    /// <summary>
    /// Desktop license checks using the public API.
    /// </summary>
    public class DesktopLicenseService
    {
        /// <summary>
        /// Built from the configured base URL; performs activation, validation and public key
        /// download.
        /// </summary>
        private readonly LicenseApiClient _client;
        /// <summary>
        /// Holds the public key; EnsurePublicKey checks it and stores a downloaded one into it.
        /// </summary>
        private readonly LicenseTokenVerifier _verifier;

        /// <summary>
        /// Both collaborators are created eagerly; no network call happens here.
        /// </summary>
        public DesktopLicenseService()
        {
            _client = new LicenseApiClient(LicenseConfig.ApiBaseUrl);
            _verifier = new LicenseTokenVerifier();
        }

        /// <summary>
        /// Order matters: a missing cache and a machine mismatch end the check before any network
        /// work. A locally expired cache goes to silent re-activation instead of validation, and
        /// only a current cache is revalidated online.
        /// </summary>
        public LicenseCheckResult CheckCachedLicense()
        {
            LicenseDiagnostics.Info("startup_check_begin", "apiBaseUrl=" + LicenseConfig.ApiBaseUrl);

            // The substring match only logs a warning; the check continues with the local URL
            // either way.
            if (LicenseConfig.ApiBaseUrl.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0 ||
                LicenseConfig.ApiBaseUrl.IndexOf("127.0.0.1", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LicenseDiagnostics.Warn(
                    "startup_api_url_is_local",
                    "Desktop is pointing at a local license API; expected https://api.license-service.example for normal Debug/Release.");
            }

            CachedLicense cache = LicenseCache.Load();
            if (cache == null)
            {
                LicenseDiagnostics.Info("startup_no_cache", null);
                return LicenseCheckResult.RequireActivation(LicenseUserMessages.ActivationPrompt);
            }

            // The cache is cleared before returning, so the next start takes the no-cache path
            // instead of repeating this comparison.
            if (cache.MachineId != MachineFingerprint.GetMachineId())
            {
                LicenseDiagnostics.Warn("startup_machine_mismatch", "cache cleared");
                LicenseCache.Clear();
                return LicenseCheckResult.RequireActivation(LicenseUserMessages.ActivationPrompt);
            }

            // A locally expired cache is not validated with its old token;
            // HandleLocallyExpiredCache activates the same key again instead.
            if (LicenseCache.IsLocallyExpired(cache))
            {
                LicenseDiagnostics.Warn(
                    "startup_local_cache_expired",
                    "key=" + LicenseDiagnostics.MaskKey(cache.LicenseKey) +
                    ", expiresUtc=" + cache.LicenseExpiresAtUtc.ToString("o"));
                return HandleLocallyExpiredCache(cache);
            }

            LicenseDiagnostics.Info("startup_cache_present", "server refresh");
            // A current cache is refreshed through ValidateOnline, with network failures falling
            // back to the offline grace window.
            return RefreshSessionWithServer(cache);
        }

        /// <summary>
        /// Every failure becomes a LicenseResult rather than an exception. API errors keep the
        /// server's code, and anything else is reported as "network" with the exception text
        /// appended.
        /// </summary>
        public LicenseResult Activate(string licenseKey, string email, string appVersion)
        {
            // Replacing a license key should not inherit offline grace from the old cache.
            LicenseCache.Clear();

            // Logs the masked key and only whether an email was supplied.
            LicenseDiagnostics.Info(
                "activate_begin",
                "key=" + LicenseDiagnostics.MaskKey(licenseKey) + ", emailProvided=" +
                (!string.IsNullOrWhiteSpace(email)).ToString());

            try
            {
                // A failed key download here lands in the generic catch and is reported as
                // "network".
                EnsurePublicKey();

                string machineId = MachineFingerprint.GetMachineId();
                ApiLicenseResponse response = _client.Activate(licenseKey, email, machineId, appVersion);
                LicenseDiagnostics.Info("activate_success", "key=" + LicenseDiagnostics.MaskKey(licenseKey));

                // The API received the key as typed, but SaveFromResponse stores it trimmed and
                // upper-cased.
                return SaveFromResponse(licenseKey, machineId, response);
            }
            catch (LicenseApiException ex)
            {
                LicenseDiagnostics.Warn(
                    "activate_failed_api",
                    "code=" + ex.Code + ", status=" + ex.StatusCode +
                    ", webStatus=" + ex.WebStatus +
                    ", key=" + LicenseDiagnostics.MaskKey(licenseKey) +
                    ", message=" + ex.Message);

                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode(ex.Code, ex.Message),
                    ex.Code);
            }
            catch (Exception ex)
            {
                // Any non-API exception, such as a public key download or a cache write that
                // fails, is labelled "network", so callers treat it like a connectivity problem.
                LicenseDiagnostics.Error(
                    "activate_failed_exception",
                    "type=" + ex.GetType().Name + ", message=" + ex.Message);

                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode("network") + "\n\n" + ex.Message,
                    "network");
            }
        }

        /// <summary>
        /// Revalidates the cached key, machine and token. A network error yields Ok inside the
        /// offline grace window and a "network" failure outside it. "invalid_token" or "expired"
        /// triggers a silent re-activation. Other API codes may clear the cache and then fail with
        /// that code. On success the cache is rewritten, which resets the grace window.
        /// </summary>
        public LicenseResult ValidateOnline()
        {
            CachedLicense cache = LicenseCache.Load();
            if (cache == null)
            {
                LicenseDiagnostics.Warn("validate_no_cache", null);
                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode("no_cache"),
                    "no_cache");
            }

            try
            {
                LicenseDiagnostics.Info("validate_begin", "key=" + LicenseDiagnostics.MaskKey(cache.LicenseKey));

                EnsurePublicKey();
                ApiLicenseResponse response = _client.Validate(
                    cache.LicenseKey,
                    cache.MachineId,
                    cache.Token);

                LicenseDiagnostics.Info("validate_success", "key=" + LicenseDiagnostics.MaskKey(cache.LicenseKey));
                return SaveFromResponse(cache.LicenseKey, cache.MachineId, response);
            }
            catch (LicenseApiException ex)
            {
                LicenseDiagnostics.Warn(
                    "validate_failed_api",
                    "code=" + ex.Code + ", status=" + ex.StatusCode +
                    ", webStatus=" + ex.WebStatus + ", message=" + ex.Message);

                // Returning Ok here leaves the cache untouched, so the grace window keeps counting
                // from the last real success.
                if (LicenseUserMessages.IsNetwork(ex.Code))
                {
                    if (IsWithinOfflineGrace(cache))
                    {
                        LicenseDiagnostics.Warn("validate_network_offline_grace_allowed", null);
                        return LicenseResult.Ok();
                    }

                    LicenseDiagnostics.Warn("validate_network_failed_grace_expired", null);
                    return LicenseResult.Fail(
                        LicenseUserMessages.ForCode("network"),
                        "network");
                }

                // For example, when the server answers "expired" for a renewed license, activation
                // is retried with the cached key and, if it succeeds, the new token and expiry are
                // saved.
                if (ShouldTrySilentReactivate(ex.Code))
                {
                    LicenseDiagnostics.Info("validate_try_silent_reactivate", "code=" + ex.Code);
                    LicenseResult reactivated = TrySilentReactivate(cache);
                    if (reactivated.Success)
                    {
                        LicenseDiagnostics.Info("validate_silent_reactivate_success", null);
                        return reactivated;
                    }

                    LicenseDiagnostics.Warn(
                        "validate_silent_reactivate_failed",
                        "code=" + reactivated.ErrorCode);
                    // The cache is forced clear only when the retry reported "invalid_token".
                    // Other ended codes such as "revoked" are cleared by the IsEnded rule inside
                    // ClearCacheOnFailure, and "network" keeps the cache.
                    ClearCacheOnFailure(reactivated.ErrorCode, reactivated.ErrorCode == "invalid_token");
                    return reactivated;
                }

                // HTTP 403 or 409 clears the cache whatever the code; otherwise only ended codes
                // other than "invalid_token" do.
                ClearCacheOnFailure(ex.Code, ex.StatusCode == 403 || ex.StatusCode == 409);

                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode(ex.Code, ex.Message),
                    ex.Code);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions get the same offline grace treatment as network errors and
                // never clear the cache.
                LicenseDiagnostics.Error(
                    "validate_unexpected_exception",
                    "type=" + ex.GetType().Name + ", message=" + ex.Message);

                if (IsWithinOfflineGrace(cache))
                {
                    LicenseDiagnostics.Warn("validate_network_offline_grace_allowed", null);
                    return LicenseResult.Ok();
                }

                LicenseDiagnostics.Warn("validate_network_failed_grace_expired", null);
                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode("network"),
                    "network");
            }
        }

        /// <summary>
        /// A null result maps to ForCode(null), which falls to the default branch and, with no
        /// server message, returns the generic contact text.
        /// </summary>
        public static string MessageForRuntimeValidationFailure(LicenseResult result)
        {
            if (result == null)
                return LicenseUserMessages.ForCode(null);

            return LicenseUserMessages.ForCode(result.ErrorCode, result.ErrorMessage);
        }

        /// <summary>
        /// Retries activation for a cache past its local expiry. Unlike RefreshSessionWithServer
        /// there is no offline grace here, so a network failure still ends in activation. Every
        /// failure path passes the key back for prefill, even after the cache has been cleared.
        /// </summary>
        private LicenseCheckResult HandleLocallyExpiredCache(CachedLicense cache)
        {
            string licenseKey = cache.LicenseKey;

            LicenseDiagnostics.Info(
                "local_expired_recheck_begin",
                "key=" + LicenseDiagnostics.MaskKey(licenseKey));

            try
            {
                // If the public key cannot be obtained, the check ends here with the offline
                // message and the key kept for prefill.
                EnsurePublicKey();
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Error(
                    "local_expired_recheck_no_public_key",
                    "type=" + ex.GetType().Name + ", message=" + ex.Message);

                return LicenseCheckResult.RequireActivation(
                    LicenseUserMessages.OfflineValidationExpired,
                    licenseKey);
            }

            LicenseResult reactivated = TrySilentReactivate(cache);
            if (reactivated.Success)
            {
                LicenseDiagnostics.Info("local_expired_recheck_reactivated", null);
                // Reloads because SaveFromResponse has just rewritten the cache; the old object
                // still holds the stale expiry.
                return LicenseCheckResult.Allowed(LicenseCache.Load());
            }

            if (LicenseUserMessages.IsNetwork(reactivated.ErrorCode))
            {
                LicenseDiagnostics.Warn(
                    "local_expired_recheck_network_failed",
                    null);

                return LicenseCheckResult.RequireActivation(
                    LicenseUserMessages.OfflineValidationExpired,
                    licenseKey);
            }

            // Only ended codes clear the cache; other codes keep it, so the next start takes this
            // re-activation path again.
            if (LicenseUserMessages.IsEnded(reactivated.ErrorCode))
            {
                LicenseDiagnostics.Warn(
                    "local_expired_recheck_not_renewed",
                    "code=" + reactivated.ErrorCode + ", cache cleared");
                LicenseCache.Clear();
            }

            return LicenseCheckResult.RequireActivation(
                LicenseUserMessages.ForCode(
                    reactivated.ErrorCode,
                    reactivated.ErrorMessage),
                licenseKey);
        }

        /// <summary>
        /// Ensures the public key, then revalidates through ValidateOnline and maps the outcome to
        /// a LicenseCheckResult. Offline grace is judged against the cache loaded at startup, and
        /// within the window that cache is returned as allowed.
        /// </summary>
        private LicenseCheckResult RefreshSessionWithServer(CachedLicense cache)
        {
            try
            {
                EnsurePublicKey();
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Error(
                    "refresh_public_key_failed",
                    "type=" + ex.GetType().Name + ", message=" + ex.Message);

                if (IsWithinOfflineGrace(cache))
                {
                    LicenseDiagnostics.Warn("refresh_no_public_key_offline_grace_allowed", null);
                    return LicenseCheckResult.Allowed(cache);
                }

                LicenseDiagnostics.Warn("refresh_no_public_key_offline_grace_expired", null);
                return LicenseCheckResult.RequireActivation(
                    LicenseUserMessages.OfflineValidationExpired);
            }

            // ValidateOnline reloads the cache itself and may already have applied grace
            // (returning Ok) or cleared the cache before this method sees the result.
            LicenseResult result = ValidateOnline();
            if (result.Success)
            {
                LicenseDiagnostics.Info("refresh_validate_success", null);
                // Reloaded because a success may have rewritten the cache; after a grace-allowed
                // Ok the reload returns the unchanged cache.
                return LicenseCheckResult.Allowed(LicenseCache.Load());
            }

            // Reached only when ValidateOnline's own grace check failed, so this repeats that
            // check against the startup cache.
            if (LicenseUserMessages.IsNetwork(result.ErrorCode))
            {
                if (IsWithinOfflineGrace(cache))
                {
                    LicenseDiagnostics.Warn("refresh_validate_network_offline_grace_allowed", null);
                    return LicenseCheckResult.Allowed(cache);
                }

                LicenseDiagnostics.Warn("refresh_validate_network_offline_grace_expired", null);
                return LicenseCheckResult.RequireActivation(
                    LicenseUserMessages.OfflineValidationExpired);
            }

            // All other failures, including a failed silent re-activation, end in activation with
            // the key prefilled.
            return CheckResultFromValidateFailure(result, cache);
        }

        /// <summary>
        /// Activates again with the cached key and machine id, no email, and the assembly version.
        /// Errors map the same way as in Activate, and a success rewrites the cache through
        /// SaveFromResponse.
        /// </summary>
        private LicenseResult TrySilentReactivate(CachedLicense cache)
        {
            try
            {
                LicenseDiagnostics.Info(
                    "silent_reactivate_begin",
                    "key=" + LicenseDiagnostics.MaskKey(cache.LicenseKey));

                EnsurePublicKey();
                ApiLicenseResponse response = _client.Activate(
                    cache.LicenseKey,
                    null,
                    cache.MachineId,
                    GetAppVersion());

                LicenseDiagnostics.Info(
                    "silent_reactivate_success",
                    "key=" + LicenseDiagnostics.MaskKey(cache.LicenseKey));

                return SaveFromResponse(cache.LicenseKey, cache.MachineId, response);
            }
            catch (LicenseApiException ex)
            {
                LicenseDiagnostics.Warn(
                    "silent_reactivate_failed_api",
                    "code=" + ex.Code + ", status=" + ex.StatusCode +
                    ", webStatus=" + ex.WebStatus + ", message=" + ex.Message);

                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode(ex.Code, ex.Message),
                    ex.Code);
            }
            catch (Exception ex)
            {
                LicenseDiagnostics.Error(
                    "silent_reactivate_failed_exception",
                    "type=" + ex.GetType().Name + ", message=" + ex.Message);

                return LicenseResult.Fail(
                    LicenseUserMessages.ForCode("network") + "\n\n" + ex.Message,
                    "network");
            }
        }

        /// <summary>
        /// Ended codes clear the cache, possibly a second time after ValidateOnline already did;
        /// other codes keep it. Both paths prefill the cached key, or null when the cache is null.
        /// </summary>
        private static LicenseCheckResult CheckResultFromValidateFailure(
            LicenseResult result,
            CachedLicense cache)
        {
            string message = LicenseUserMessages.ForCode(result.ErrorCode, result.ErrorMessage);
            string prefillKey = cache?.LicenseKey;

            if (LicenseUserMessages.IsEnded(result.ErrorCode))
            {
                LicenseDiagnostics.Warn(
                    "validate_terminal_failure",
                    "code=" + result.ErrorCode + ", cache cleared");
                LicenseCache.Clear();
                return LicenseCheckResult.RequireActivation(message, prefillKey);
            }

            LicenseDiagnostics.Warn(
                "validate_non_terminal_failure",
                "code=" + result.ErrorCode);
            return LicenseCheckResult.RequireActivation(message, prefillKey);
        }

        /// <summary>
        /// Grace runs from the last successful server response, compared in UTC and inclusive at
        /// the end. For example, with a 72-hour period and a last success at 10:00, runs are
        /// allowed until 10:00 three days later.
        /// </summary>
        private static bool IsWithinOfflineGrace(CachedLicense cache)
        {
            DateTime graceEnds = cache.LastSuccessfulValidateUtc.Add(
                LicenseConfig.OfflineGracePeriod);

            return DateTime.UtcNow <= graceEnds;
        }

        /// <summary>
        /// Ignores case, unlike IsEnded's exact comparison.
        /// </summary>
        private static bool IsInvalidToken(string code)
        {
            return string.Equals(code, "invalid_token", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only "invalid_token" and "expired" trigger re-activation, both compared ignoring case.
        /// </summary>
        private static bool ShouldTrySilentReactivate(string code)
        {
            return IsInvalidToken(code) ||
                   string.Equals(code, "expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Clears when forced, or for ended codes other than "invalid_token", which is left to the
        /// caller's force flag. Null and "network" codes do nothing.
        /// </summary>
        private static void ClearCacheOnFailure(string code, bool forceClear)
        {
            if (forceClear ||
                (LicenseUserMessages.IsEnded(code) && !IsInvalidToken(code)))
            {
                LicenseDiagnostics.Warn(
                    "cache_cleared_on_failure",
                    "code=" + code + ", force=" + forceClear);
                LicenseCache.Clear();
            }
        }

        private static string GetAppVersion()
        {
            return typeof(DesktopLicenseService).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
        }

        /// <summary>
        /// Downloads and stores the PEM only when the verifier has none. Exceptions from either
        /// step propagate, and each caller's catch decides the outcome.
        /// </summary>
        private void EnsurePublicKey()
        {
            if (_verifier.HasPublicKey())
                return;

            LicenseDiagnostics.Info("public_key_download_begin", null);
            string pem = _client.DownloadPublicKey();
            _verifier.SavePublicKey(pem);
            LicenseDiagnostics.Info("public_key_download_success", null);
        }

        /// <summary>
        /// Stamping LastSuccessfulValidateUtc with the current time restarts the offline grace
        /// window. The key is normalized, so " abcd-1234 " is stored as "ABCD-1234", and expiry
        /// strings are parsed by LicenseTime.ParseUtc.
        /// </summary>
        private LicenseResult SaveFromResponse(
            string licenseKey,
            string machineId,
            ApiLicenseResponse response)
        {
            var cached = new CachedLicense
            {
                LicenseKey = licenseKey.Trim().ToUpper(),
                MachineId = machineId,
                Token = response.token,
                LicenseExpiresAtUtc = LicenseTime.ParseUtc(response.licenseExpiresAtUtc),
                TokenExpiresAtUtc = LicenseTime.ParseUtc(response.tokenExpiresAtUtc),
                LastSuccessfulValidateUtc = DateTime.UtcNow
            };

            LicenseCache.Save(cached);
            LicenseDiagnostics.Info(
                "cache_saved",
                "key=" + LicenseDiagnostics.MaskKey(cached.LicenseKey) +
                ", licenseExpiresUtc=" + cached.LicenseExpiresAtUtc.ToString("o") +
                ", tokenExpiresUtc=" + cached.TokenExpiresAtUtc.ToString("o"));
            return LicenseResult.Ok();
        }
    }
}
