/*
 * Finds the bridge, viewer, designer and engine executables through machine-wide registry values
 * and starts the first three as child processes. Debug mode reads a separate registry key and
 * passes "1" instead of "0" on the command line, and every launch passes the pipe guid in quotes
 * as its first argument so the child can join the same pipes. Off Windows no registry lookup
 * happens, so the path stays empty and each launcher fails its file check. Every failure,
 * including ones raised inside the try, reaches the caller as a ProcessStartException.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Turbolift.Exceptions;

namespace Turbolift
{
    /// <summary>
    /// Class used to start processes within the system
    /// </summary>
    public static class ProcessStarter
    {
        /// <summary>
        /// Starts the data manager / bridge process
        /// </summary>
        /// <param name="guid">The guid of the connectivity pipe</param>
        /// <param name="debugMode">Whether the process is created in debug mode</param>
        /// <returns>The process created</returns>
        /// <exception cref="ProcessStartException">Thrown when fails to create process</exception>
        public static Process OpenDataManager(Guid guid, bool debugMode = false, WarpComponent caller = WarpComponent.REVIT, bool? showConsole = null, bool interactiveAuth = true, string testDir = null, string enginePath = null)
        {
            try
            {
                string exePath = "";
                string debug = debugMode ? "1" : "0";
                // The console window is shown when asked for explicitly; when showConsole is null
                // it follows debugMode.
                var showWindow = showConsole ?? debugMode;
                // Each optional path becomes either an empty string or a leading-space option, so
                // absent paths add nothing to the argument line.
                var testDirArgument = BuildPathOptionArgument("--testDir", testDir);
                var engineArgument = BuildPathOptionArgument("--enginePath", enginePath);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string regKey = debugMode ? Utilities.DataManagerRegKeyDebug : Utilities.DataManagerRegKey;
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKey))
                    {
                        if (key != null)
                        {
                            // A missing value, or one stored as a non-string registry type, gives
                            // null here and leaves exePath empty.
                            var val = key.GetValue("WarpBridge") as string;
                            if (val != null)
                            {
                                // A value not ending in ".exe" is treated as a folder and the file
                                // name is appended directly, with no separator inserted, so such a
                                // folder value must already end with one.
                                if (!val.EndsWith(".exe"))
                                    val = val + "WarpBridge.exe";
                                exePath = val;
                            }
                        }
                    }
                }
                // Off Windows, exePath stays empty, File.Exists fails, and a ProcessStartException is
                // thrown.
                if (File.Exists(exePath))
                {
                    // With debugMode false, caller REVIT, interactiveAuth true and no paths, the
                    // arguments come out as the quoted guid followed by "0 REVIT 1".
                    var processStartInfo = new ProcessStartInfo
                    {
                        Arguments = $"\"{guid}\" {debug} {caller} {(interactiveAuth ? "1" : "0")}{testDirArgument}{engineArgument}",
                        FileName = exePath,
                        UseShellExecute = false,
                        CreateNoWindow = !showWindow,
                    };
                    var process = Process.Start(processStartInfo);


                    // Only a process that has already quit by this point is caught; an exit code
                    // of -1 is reported as a second bridge instance, any other exit code as an
                    // unknown error.
                    if (process != null && process.HasExited)
                    {
                        if (process.ExitCode == -1)
                            throw new ProcessStartException("An instance of the bridge is already running");
                        throw new ProcessStartException("Unknown error caused bridge to close");
                    }
                    return process;
                }
                else
                    throw new ProcessStartException($"{exePath} not found");
            }
            catch (Exception ex)
            {
                // The specific ProcessStartException thrown above is caught here too and becomes
                // the InnerException of this outer one.
                throw new ProcessStartException("Fail to start Bridge", ex);
            }
        }

        /// <summary>
        /// Starts the data viewer process
        /// </summary>
        /// <param name="guid">The guid of the connectivity pipe</param>
        /// <param name="debugMode">Whether the process is created in debug mode</param>
        /// <returns>The process created</returns>
        /// <exception cref="ProcessStartException">Thrown when fails to create process</exception>
        public static Process OpenViewer(Guid guid, bool debugMode = false)
        {
            try
            {
                string exePath = "";
                // The viewer reads its "WarpViewer" value from the same debug or release key that
                // the bridge uses.
                string regKey = debugMode ? Utilities.DataManagerRegKeyDebug : Utilities.DataManagerRegKey;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("WarpViewer") as string;
                            if (val != null)
                            {
                                if (!val.EndsWith(".exe"))
                                    val = val + "WarpViewerWPF.exe";
                                exePath = val;
                            }
                        }
                    }
                }
                string args;
                if (debugMode)
                {
                    // The interpolated constant prints as a plain digit, giving the quoted guid
                    // followed by " 1" here and " 0" below.
                    args = $"\"{guid}\" {1}";
                }
                else
                {
                    args = $"\"{guid}\" {0}";
                }


                // An empty exePath, from a non-Windows system or a missing registry value, fails
                // this check.
                if (File.Exists(exePath))
                {
                    var process = Process.Start(new ProcessStartInfo
                    {
                        Arguments = args,
                        FileName = exePath,
                        UseShellExecute = false
                    });

                    return process;
                }
                else
                    throw new ProcessStartException($"{exePath} not found");
            }
            catch (Exception ex)
            {
                throw new ProcessStartException("Fail to start Viewer", ex);
            }
        }

        /// <summary>
        /// Starts the data designer process
        /// </summary>
        /// <param name="guid">The guid of the connectivity pipe</param>
        /// <param name="debugMode">Whether the process is created in debug mode</param>
        /// <returns>The process created</returns>
        /// <exception cref="ProcessStartException">Thrown when fails to create process</exception>
        public static Process OpenDesigner(Guid guid, bool debugMode = false)
        {
            try
            {
                string exePath = "";

                string regKey = debugMode ? Utilities.DataManagerRegKeyDebug : Utilities.DataManagerRegKey;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey))
                    {
                        if (key != null)
                        {
                            var val = key.GetValue("WarpDesigner") as string;
                            if (val != null)
                            {
                                if (!val.EndsWith(".exe"))
                                    val = val + "UIMain.exe";
                                exePath = val;
                            }
                        }
                    }
                }
                string args;
                if (debugMode)
                {
                    args = $"\"{guid}\" 1";
                }
                else
                {
                    args = $"\"{guid}\" 0";
                }

                if (File.Exists(exePath))
                {
                    var process = Process.Start(new ProcessStartInfo
                    {
                        Arguments = args,
                        FileName = exePath,
                        UseShellExecute = false,
                    });
                    // Of the three launchers, only the designer turns this on, so only its Exited
                    // event is raised for callers who subscribe.
                    process.EnableRaisingEvents = true;

                    return process;
                }
                else
                    throw new ProcessStartException($"{exePath} not found");
            }
            catch (Exception ex)
            {
                throw new ProcessStartException("Failed to start Designer", ex);
            }
        }

        /// <summary>
        /// Returns the "WarpEngine" value exactly as stored, with no ".exe" completion, or an empty
        /// string when not on Windows or when the key or value is missing.
        /// </summary>
        public static string GetEnginePath(bool debug)
        {
            string regKey = debug ? Utilities.DataManagerRegKeyDebug : Utilities.DataManagerRegKey;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regKey))
                {
                    if (key != null)
                    {
                        var val = key.GetValue("WarpEngine") as string;
                        if (val != null)
                        {
                            return val;
                        }
                    }
                }
            }

            return "";
        }

        private static string BuildPathOptionArgument(string optionName, string? value)
        {
            // Null, empty or whitespace-only values add no option at all.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            // For input  "C:\Tests\"  with its quotes and spaces, trimming, quote removal and
            // trailing-separator removal give C:\Tests, so the result is --testDir "C:\Tests";
            // dropping the trailing backslash keeps it from escaping the closing quote when the
            // child parses its command line.
            var normalizedPath = value.Trim().Replace("\"", string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return $" {optionName} \"{normalizedPath}\"";
        }
    }
}
