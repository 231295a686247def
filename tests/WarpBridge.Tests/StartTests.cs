using System.Diagnostics;
using LicenseServerStub;
using Turbolift;

namespace WarpBridge.Tests
{
    /// <summary>
    /// The bridge program as Turbolift.ProcessStarter starts it. Both tests run in one class, so
    /// never two bridges at once (single instance, fixed gRPC port).
    /// </summary>
    public sealed class StartTests : IDisposable
    {
        private readonly string _testDir = Directory.CreateTempSubdirectory("bridge-start-").FullName;
        private readonly List<Process> _started = new();
        private readonly LicenseServer _licenceServer = new LicenseServer(LicenceTests.FreePort()).Start();

        private Process StartBridge(Guid guid, out Task<bool> startedLine)
        {
            string bridgeDll = typeof(WarpBridge).Assembly.Location;
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var arg in new[] { bridgeDll, guid.ToString(), "1", "Revit", "0", "--testDir", _testDir })
                info.ArgumentList.Add(arg);
            info.Environment["WARPBRIDGE_ACTIVATION_URL"] = _licenceServer.BaseUrl;
            var process = Process.Start(info)!;
            _started.Add(process);
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.OutputDataReceived += (_, e) => { if (e.Data?.Contains("started by") == true) started.TrySetResult(true); };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            startedLine = started.Task;
            return process;
        }

        // Another test project may hold the single-instance lock for a moment: start again until
        // this bridge is the one running.
        private async Task<Process> StartRunningBridge(Guid guid)
        {
            for (int attempt = 0; ; attempt++)
            {
                var bridge = StartBridge(guid, out var started);
                var exited = bridge.WaitForExitAsync();
                if (await Task.WhenAny(started, exited).WaitAsync(TimeSpan.FromSeconds(60)) == started && await started)
                    return bridge;
                Assert.True(attempt < 30 && bridge.HasExited && (bridge.ExitCode & 0xFF) == (Program.AlreadyRunningExitCode & 0xFF));
                await Task.Delay(1000);
            }
        }

        [Fact]
        public async Task A_second_instance_exits_at_once_with_minus_one()
        {
            var first = await StartRunningBridge(Guid.NewGuid());

            var second = StartBridge(Guid.NewGuid(), out _);
            Assert.True(second.WaitForExit(30_000));
            // -1 (ProcessStarter's "already running"); a Unix exit status keeps the low byte only.
            Assert.Equal(Program.AlreadyRunningExitCode & 0xFF, second.ExitCode & 0xFF);
            Assert.False(first.HasExited);
        }

        [Fact]
        public async Task With_its_component_connected_the_bridge_ends_at_the_licence_gate()
        {
            var guid = Guid.NewGuid();
            var bridge = await StartRunningBridge(guid);

            // The caller (Revit) connects its pipe; the bridge then checks the process, signs in
            // (no account here, so sign-in is refused) and ends with that exit code.
            var revit = new ClientPipeConnection(guid, WarpComponent.Revit);
            try
            {
                Assert.True(bridge.WaitForExit(120_000));
                Assert.Equal((int)ProcessExitCodes.Unauthenticated, bridge.ExitCode);
            }
            finally
            {
                revit.Close();
            }
        }

        public void Dispose()
        {
            foreach (var process in _started)
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(10_000);
                }
                process.Dispose();
            }
            _licenceServer.Dispose();
            try { Directory.Delete(_testDir, true); } catch (IOException) { }
        }
    }
}
