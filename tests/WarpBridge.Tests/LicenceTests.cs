/*
 * Tests the licensing path from a licence server to the bridge's gate. LicensingClient talks to a
 * local LicenseServer, AzureClient maps its results to a LicenseStatus, and
 * WarpBridge.IsLicenseActive decides whether that status counts as licensed. Each test instance
 * works in its own temporary app-data folder, which is removed on Dispose.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServerStub;
using Turbolift.WarpClasses;
using WarpBridge.Authorization;
using WarpBridge.Licensing;
using static WarpBridge.Licensing.LicensingModels;

namespace WarpBridge.Tests
{
    public sealed class LicenceTests : IDisposable
    {
        private readonly string _appData = Directory.CreateTempSubdirectory("bridge-licence-").FullName;

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port. The listener is then
        /// stopped so the server can take the port, which means the port is only known to be free
        /// at the time of the call.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task The_licence_server_refuses_and_the_bridge_holds_no_licence()
        {
            using var server = new LicenseServer(FreePort()).Start();
            using var client = new LicensingClient(server.BaseUrl, "not-a-licence-token", _appData);

            // Even with offline fallback allowed, the server's refusal comes back as a failed
            // result carrying 403.
            var result = await client.ActivateAsync("user@example.com", "3.1.0", allowOfflineFallback: true);

            Assert.False(result.IsSuccess);
            Assert.Equal(403, result.Error.ErrorCode);
            Assert.Equal(1, server.Refused);
            var licence = AzureClient.MapToWarpLicenseResult(result);
            Assert.Equal(LicenseStatus.Unauthorized, licence.Status);
            Assert.False(WarpBridge.IsLicenseActive(licence.Status));
        }

        [Fact]
        public void The_statuses_the_licensing_client_produces_are_the_ones_the_bridge_reads()
        {
            // Builds a successful response with only the status string set.
            VL3Result<ActivationResponse> Answer(string status) =>
                new() { IsSuccess = true, Data = new ActivationResponse { Status = status } };

            // Only "full" counts as active, online or offline; "trial", "invalid" and a 503 error
            // do not.
            Assert.True(WarpBridge.IsLicenseActive(AzureClient.ClassifyStatus(Answer("full"), isOffline: false)));
            Assert.True(WarpBridge.IsLicenseActive(AzureClient.ClassifyStatus(Answer("full"), isOffline: true)));
            Assert.False(WarpBridge.IsLicenseActive(AzureClient.ClassifyStatus(Answer("trial"), isOffline: false)));
            Assert.False(WarpBridge.IsLicenseActive(AzureClient.ClassifyStatus(Answer("invalid"), isOffline: false)));
            Assert.False(WarpBridge.IsLicenseActive(AzureClient.ClassifyStatus(
                new VL3Result<ActivationResponse> { Error = new LicensingModels.ErrorResponse { ErrorCode = 503 } }, isOffline: false)));
        }

        public void Dispose()
        {
            try { Directory.Delete(_appData, true); } catch (IOException) { }
        }
    }
}
