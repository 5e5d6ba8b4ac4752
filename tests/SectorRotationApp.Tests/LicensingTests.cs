using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Stubs;
using TorriZa.Licensing;
using Xunit;

namespace SectorRotationApp.Tests
{
    /// <summary>
    /// The license gate (TorriZa.Licensing) against the license server stand-in on a free loopback port, with
    /// local app data in a temporary folder.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        private const string Key = "ABCD-EFGH-IJKL-MNOP";
        /// <summary>
        /// Long is Ten repeated twenty times, 200 characters: a server message the ForCode theory
        /// expects to be replaced for its length.
        /// </summary>
        private const string Ten = "0123456789";
        private const string Long = Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten +
                                    Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten + Ten;

        /// <summary>
        /// The GUID in "N" form makes the name unique, and xUnit builds a new instance for each
        /// test, so no test sees another test's cache.
        /// </summary>
        private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "torriza-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _oldApiUrl = Environment.GetEnvironmentVariable("TORRIZA_LICENSE_API_URL");
        private readonly LicenseServer _server = new LicenseServer(0);

        public LicensingTests()
        {
            Directory.CreateDirectory(_dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            Environment.SetEnvironmentVariable("TORRIZA_LICENSE_API_URL", _server.BaseUrl);
            // Never touch the user's real license cache (XDG_DATA_HOME moves it only on Linux).
            Assert.StartsWith(_dataHome, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            Environment.SetEnvironmentVariable("TORRIZA_LICENSE_API_URL", _oldApiUrl);
            _server.Dispose();
            Directory.Delete(_dataHome, true);
        }

        [Fact]
        public void Activate_IsRefusedWithInvalidKeyMessage_AndLeavesNoCache()
        {
            LicenseResult result = new DesktopLicenseService().Activate(Key, "user@example.com", "1.0.0.0");

            Assert.False(result.Success);
            Assert.Equal("invalid_key", result.ErrorCode);
            Assert.Equal(LicenseUserMessages.ForCode("invalid_key"), result.ErrorMessage);
            Assert.Null(LicenseCache.Load());
        }

        [Fact]
        public void StartupCheck_WithoutCache_AsksForActivation()
        {
            LicenseCheckResult gate = new DesktopLicenseService().CheckCachedLicense();

            Assert.False(gate.IsAllowed);
            Assert.True(gate.RequiresActivation);
            Assert.Equal(LicenseUserMessages.ActivationPrompt, gate.Message);
        }

        [Fact]
        public void StartupCheck_CacheOfAnotherMachine_IsClearedAndAsksForActivation()
        {
            LicenseCache.Save(Cache("another-machine", DateTime.UtcNow));

            LicenseCheckResult gate = new DesktopLicenseService().CheckCachedLicense();

            Assert.False(gate.IsAllowed);
            Assert.Equal(LicenseUserMessages.ActivationPrompt, gate.Message);
            Assert.Null(LicenseCache.Load());
        }

        [Fact]
        public void StartupCheck_CacheRefusedOnValidation_IsClearedAndShowsRefusalWithKey()
        {
            LicenseCache.Save(Cache(MachineFingerprint.GetMachineId(), DateTime.UtcNow));

            LicenseCheckResult gate = new DesktopLicenseService().CheckCachedLicense();

            Assert.False(gate.IsAllowed);
            Assert.True(gate.RequiresActivation);
            Assert.Equal(LicenseUserMessages.ForCode("invalid_key"), gate.Message);
            Assert.Equal(Key, gate.PrefillLicenseKey);
            Assert.Null(LicenseCache.Load());
        }

        [Fact]
        public void StartupCheck_ServerUnreachableAfterGrace_AsksWithOfflineMessage()
        {
            // Binding port 0 gets a free port from the system. Stopping the listener at once
            // leaves nothing listening there, so the service cannot connect.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Environment.SetEnvironmentVariable("TORRIZA_LICENSE_API_URL", "http://127.0.0.1:" + port);
            // Last validated one day past the offline grace period. With a grace of 7 days, for
            // example, the timestamp is 8 days old, so the cache cannot stand in for the
            // unreachable server.
            LicenseCache.Save(Cache(
                MachineFingerprint.GetMachineId(),
                DateTime.UtcNow - LicenseConfig.OfflineGracePeriod - TimeSpan.FromDays(1)));

            LicenseCheckResult gate = new DesktopLicenseService().CheckCachedLicense();

            Assert.False(gate.IsAllowed);
            Assert.True(gate.RequiresActivation);
            Assert.Equal(LicenseUserMessages.OfflineValidationExpired, gate.Message);
        }

        [Theory]
        [InlineData("revoked", true, false)]
        [InlineData("NETWORK", false, true)]
        [InlineData("server_error", false, false)]
        [InlineData(null, false, false)]
        public void Codes_AreEndedOrNetwork(string code, bool ended, bool network)
        {
            // Rows: revoked is ended, NETWORK is a network failure, server_error is neither, and
            // null is taken as neither rather than throwing.
            Assert.Equal(ended, LicenseUserMessages.IsEnded(code));
            Assert.Equal(network, LicenseUserMessages.IsNetwork(code));
        }

        [Theory]
        [InlineData("rate_limited", "Too many attempts, try later.", "Too many attempts, try later.")]
        [InlineData("rate_limited", "<html><body>Bad gateway</body></html>", null)]
        [InlineData("rate_limited", Long, null)]
        [InlineData(null, "   ", null)]
        [InlineData("revoked", "Key revoked by admin.", "Your license is no longer active. Please contact " + LicenseUserMessages.ContactEmail + ".")]
        public void ForCode_ShowsOnlyShortPlainServerMessagesForUnknownCodes(string code, string serverMessage, string expected)
        {
            // A null expectation in the rows stands for this generic text, built from ContactEmail
            // so it follows that constant.
            string generic = "Your license could not be verified. Please contact " + LicenseUserMessages.ContactEmail + ".";

            // A short plain message is shown as sent. HTML, the 200-character Long and whitespace
            // give the generic text. revoked, a known code, gets its own text whatever the server
            // said.
            Assert.Equal(expected ?? generic, LicenseUserMessages.ForCode(code, serverMessage));
        }

        private static CachedLicense Cache(string machineId, DateTime lastValidatedUtc)
        {
            // Only the machine id and last validation differ between tests: the license has 30
            // days left and the token one day, so neither has expired when a test runs.
            return new CachedLicense
            {
                LicenseKey = Key,
                MachineId = machineId,
                Token = "token",
                LicenseExpiresAtUtc = DateTime.UtcNow.AddDays(30),
                TokenExpiresAtUtc = DateTime.UtcNow.AddDays(1),
                LastSuccessfulValidateUtc = lastValidatedUtc
            };
        }
    }
}
