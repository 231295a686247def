/*
 * Parses the command line, makes sure only one bridge runs on the machine, sets up logging and
 * configures the WarpBridge singleton. Start-up then runs in a fixed order: open the pipe to the
 * caller, start relay cleanup, wait for the client, authenticate, then start engine
 * communications. A bad command line returns Error before the bridge is made. Each later failure
 * goes through ReadyForClose with its own exit code.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Turbolift;
using WarpBridge.ServiceConnections;

namespace WarpBridge
{
    /// <summary>
    /// Start of WarpBridge.exe, as Turbolift.ProcessStarter.OpenDataManager launches it:
    /// "&lt;guid&gt;" &lt;debug 0|1&gt; &lt;caller component&gt; &lt;interactiveAuth 0|1&gt; [--testDir "&lt;dir&gt;"] [--enginePath "&lt;exe&gt;"]
    /// </summary>
    internal static class Program
    {
        // ProcessStarter reads an immediate exit code of -1 as "an instance is already running".
        internal const int AlreadyRunningExitCode = -1;
        private const string SingleInstanceName = "Global\\WarpBridge.SingleInstance";

        private static async Task<int> Main(string[] args)
        {
            // The mutex is created already owned, under a name in Windows' Global namespace, so it
            // is seen across sessions; createdNew is false when another process holds the name.
            // The using keeps it held until Main returns.
            using var singleInstance = new Mutex(true, SingleInstanceName, out bool createdNew);
            if (!createdNew)
            {
                Console.Error.WriteLine("WarpBridge: an instance is already running");
                return AlreadyRunningExitCode;
            }

            // Needs the four positional arguments. Enum.TryParse ignores case and also accepts a
            // numeric string, even one that names no defined member.
            if (args.Length < 4 || !Guid.TryParse(args[0], out Guid processGuid)
                || !Enum.TryParse(args[2], true, out WarpComponent caller))
            {
                Console.Error.WriteLine("usage: WarpBridge \"<guid>\" <debug 0|1> <caller component> <interactiveAuth 0|1> [--testDir \"<dir>\"] [--enginePath \"<exe>\"]");
                return (int)ProcessExitCodes.Error;
            }
            // Only exactly "1" turns a flag on, so "true" or "01" both give false.
            bool debug = args[1] == "1";
            bool interactiveAuth = args[3] == "1";
            string testDir = GetOption(args, "--testDir");
            string enginePath = GetOption(args, "--enginePath");

            // CommonApplicationData is ProgramData on Windows. If the folder or the file sink
            // fails, the bridge logs to the console only and still starts.
            var logDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZalviRen", "Visual Lighting", "3.0", "Visual Project Manager");
            var logConfig = new LoggerConfiguration()
                .MinimumLevel.Is(debug ? Serilog.Events.LogEventLevel.Debug : Serilog.Events.LogEventLevel.Information)
                .WriteTo.Console();
            try
            {
                Directory.CreateDirectory(logDirectory);
                // With a daily rolling interval, Serilog puts the date into the name before
                // ".log". shared: true lets several processes write the same file.
                logConfig = logConfig.WriteTo.File(Path.Combine(logDirectory, "WarpBridge-.log"), rollingInterval: RollingInterval.Day, shared: true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"WarpBridge: no log file ({ex.Message})");
            }
            Log.Logger = logConfig.CreateLogger();
            Log.Information($"WarpBridge {processGuid} started by {caller} (debug={debug}, interactiveAuth={interactiveAuth}, testDir={testDir ?? "-"})");

            var bridge = WarpBridge.Instance(processGuid, testDir);
            bridge.SetDebugMode(debug);
            if (!string.IsNullOrEmpty(enginePath))
            {
                bridge.EnginePath = enginePath;
            }
            // Passing --testDir alone switches test mode on; its value is not checked here.
            bridge.TestMode = testDir != null;
            bridge.StartupMode = interactiveAuth ? BridgeStartupMode.SignIn : BridgeStartupMode.Session;

            var grpcServer = new GrpcServer();
            // The pipe is started before the wait at 135, which waits on a client of this caller.
            bridge.StartPipe(caller);
            bridge.StartRpcRelayCleanup();

            if (!bridge.WaitForClientConnection(caller))
            {
                return bridge.ReadyForClose(ProcessExitCodes.Error);
            }

            ProcessExitCodes authExitCode = await bridge.Validate_Authenticate_Authorize(interactiveAuth);
            // The code is stored on the bridge before it is checked, so a failed sign-in is kept
            // as well.
            bridge.AuthExitCode = (int)authExitCode;
            Log.Information($"WarpBridge: Validate_Authenticate_Authorize returned {authExitCode} ({(int)authExitCode})");
            if (authExitCode != ProcessExitCodes.Success)
            {
                return bridge.ReadyForClose(authExitCode);
            }

            if (!bridge.StartEngineComms())
            {
                return bridge.ReadyForClose(ProcessExitCodes.EngineStartFailed);
            }

            // From here the bridge runs on its pipe workers; it ends through ReadyForClose
            // (CLOSEAPP, or every pipe closed), which exits the process.
            await Task.Delay(Timeout.Infinite);
            return (int)ProcessExitCodes.Success;
        }

        /// <summary>
        /// The search starts at index 4, just past the positional arguments, and stops one short of
        /// the end, so a name given last has no value and yields null. The match ignores case, and
        /// the first match wins. For example, with args ending in --testDir "\"x\"", i = 4 matches
        /// and the result is x with its quotes trimmed.
        /// </summary>
        private static string GetOption(string[] args, string name)
        {
            for (int i = 4; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1].Trim('"');
                }
            }
            return null;
        }
    }
}
