/*
 * Tracks one application session against a SOAP cloud service and sends telemetry through it.
 * ApplicationCloudState builds one CloudClient and passes it, with the same key string, to the
 * session, log, error and project loggers. StartApplicationSession must succeed first, because it
 * stores the session id that later calls check. Errors are sent only when that id is positive, and
 * cached logs flush automatically only then. EndApplicationSession uploads the project schedule,
 * writes the returned id back into the project settings, flushes cached logs and closes the
 * session, guarding each step separately. DeviceLog separately builds a plain-text description of
 * the machine and user settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CloudStateService;
using DomainData.Project;
using static CloudStateService.ServiceSoapClient;

namespace UICore.CloudState
{
    public class ApplicationCloudState
    {
        /// <summary>
        /// Zero until StartApplicationSession stores the id returned by the service; the other
        /// methods treat only a positive value as an active session.
        /// </summary>
        private int sessionID;
        /// <summary>
        /// The guard reads this before it is incremented, so counts 0 to 3 pass and the fifth start
        /// attempt is refused.
        /// </summary>
        private int loginAttempts;
        /// <summary>
        /// Stored by StartApplicationSession and later sent with photometric uploads in
        /// GenerateReport; it stays 0 if no session was started.
        /// </summary>
        private int visualUserId;

        /// <summary>
        /// Set true once a session starts; nothing in this class sets it back to false.
        /// </summary>
        public bool Online { get; set; }

        private readonly IProjectData projectData;

        private readonly ICloudClient cloudClient;

        private readonly CloudLogger cloudLogger;

        private readonly ProjectProductLogger projectProductLogger;

        private readonly ErrorLogger errorLogger;

        private readonly SessionLogger sessionLogger;

        /// <summary>
        /// Every logger shares this single client and key, so all of them call the same ServiceSoap
        /// endpoint.
        /// </summary>
        public ApplicationCloudState(IProjectData data)
        {
            var appKey = string.Empty;

            projectData = data;

            cloudClient = new CloudClient(EndpointConfiguration.ServiceSoap);

            cloudLogger = new CloudLogger(cloudClient, appKey);

            projectProductLogger = new ProjectProductLogger(cloudClient, appKey, projectData);

            errorLogger = new ErrorLogger(cloudClient, appKey);

            sessionLogger = new SessionLogger(cloudClient, appKey);
        }

        /// <summary>
        /// Returns false without contacting the service when a session id is already set, the
        /// attempt limit is passed, or the user id is not positive. The counter rises before the
        /// await, so a call that throws still uses up an attempt. It also leaves the session id and
        /// Online unchanged and passes the exception to the caller.
        /// </summary>
        public async Task<bool> StartApplicationSession(int visualUserId, UserAppSettings settings)
        {
            if (sessionID > 0 || loginAttempts > 3 || visualUserId <= 0)
            {
                return false;
            }

            this.visualUserId = visualUserId;

            loginAttempts++;

            // If the service returns 0 or less, later calls behave as though no session exists,
            // because they test for a positive id.
            sessionID = await sessionLogger.StartApplicationSession(visualUserId, settings);
            Online = true;
            return true;

        }

        private void ServiceCallFailed(Exception ex)
        {
        }

        /// <summary>
        /// Returns at once when no session id is set. The three steps run in order, each in its own
        /// try, so a failed schedule upload does not prevent log flushing or closing the session.
        /// </summary>
        public async Task EndApplicationSession()
        {
            if (sessionID <= 0)
            {
                return;
            }

            try
            {
                var scheduleId = await projectProductLogger.LogProjectSchedule(sessionID);
                // LogProjectSchedule returns -1 when there is no metadata, no luminaires, or a
                // failed call, so only a real id is written back.
                if (scheduleId > 0)
                {
                    var settings = projectData.GetEntityType<ProjectSettings>().FirstOrDefault();
                    if (settings != null)
                    {
                        // Storing the id makes the next LogProjectSchedule call update this record
                        // instead of creating one, since CreateBody copies Visual3dLoggingId into
                        // AtomicID.
                        settings.Visual3dLoggingId = scheduleId;
                        // Committed as a change marked not undoable, so this bookkeeping write is
                        // kept out of the user's undo steps.
                        var change = new EntityChange { IsUndoable = false };
                        change.TrackChanged([settings]);
                        projectData.CommitChange(change);
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceCallFailed(ex);
            }

            try
            {
                await cloudLogger.FlushLogs(sessionID);
            }
            catch (Exception ex)
            {
                ServiceCallFailed(ex);
            }

            try
            {
                await sessionLogger.EndApplicationSession();
            }
            catch (Exception ex)
            {
                ServiceCallFailed(ex);
            }
        }

        /// <summary>
        /// Returns null when ex is null, when no session is active, or when anything inside throws;
        /// otherwise it returns the result classified by ErrorLogger.
        /// </summary>
        public async Task<ErrorResult> SendApplicationError(string message, Exception ex, string source, string otherInfo, bool handled)
        {
            try
            {
                if (ex != null && sessionID > 0)
                {
                    // Exception Data fills the extra info only when the caller supplied none; for
                    // example, an entry with key Row and value 5 becomes the line "Row: 5".
                    if (string.IsNullOrEmpty(otherInfo) && ex.Data is { Count: > 0 })
                    {
                        otherInfo = FormatOtherInfo(ex.Data);
                    }
                    return await errorLogger.SendApplicationError(message, ex, source, otherInfo, sessionID);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uploads the file bytes under the stored user id, then opens the viewer page for the
        /// returned file id. Null or empty data returns false before any call; upload failures are
        /// not caught here.
        /// </summary>
        public async Task<bool> GenerateReport(byte[] iesFileData)
        {
            if (iesFileData == null || iesFileData.Length == 0)
            {
                return false;
            }

            var uploadResult = await cloudClient.UploadUserPhotometricFileAsync(visualUserId, iesFileData);
            var fileId = uploadResult.UploadUserPhotometricFileResult;

            var url = $"https://www.lighting-tools.example/Tools/PhotometricViewer/Default.aspx?cloudid={fileId}";
            // With UseShellExecute the shell opens the URL in its registered handler; without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }

        /// <summary>
        /// Writes one "key: value" line per entry and shows null values as the text null. The
        /// result is cut to its first 1000 characters, which can split a line partway.
        /// </summary>
        private static string FormatOtherInfo(IDictionary data)
        {
            var sb = new StringBuilder();

            foreach (DictionaryEntry de in data)
            {
                sb.AppendLine($"{de.Key}: {de.Value?.ToString() ?? "null"}");
            }

            if (sb.Length > 1000)
            {
                return sb.ToString().Substring(0, 1000);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Entries are cached even before a session exists and are stamped with the current id,
        /// which is 0 if there is none. A flush starts only when more than 50 entries are cached
        /// and a session is active.
        /// </summary>
        public async Task AddApplicationLog(string message, string features, string parameters)
        {
            cloudLogger.AddApplicationLog(message, features, parameters, sessionID);
            if (cloudLogger.Count > 50 && sessionID > 0)
            {
                await cloudLogger.FlushLogs(sessionID);
            }
        }
    }

    /// <summary>
    /// Buffers log entries in memory until FlushLogs sends them one at a time.
    /// </summary>
    internal class CloudLogger(ICloudClient client, string appKey)
    {
        /// <summary>
        /// An entry leaves this list only after its send succeeds, so failed entries wait for the
        /// next flush.
        /// </summary>
        internal readonly List<logBody> logCache = [];

        public int Count => logCache.Count;

        /// <summary>
        /// Loops over a copy so entries can be removed during the loop. A failed send is swallowed
        /// and the loop continues, so true can come back with entries still cached. False comes
        /// back only for a zero session id or an outer failure.
        /// </summary>
        internal async Task<bool> FlushLogs(int sessionId)
        {
            try
            {
                if (sessionId == 0)
                {
                    return false;
                }

                foreach (var log in logCache.ToList())
                {
                    try
                    {
                        // Entries queued before a session existed carry 0 and take the flushing
                        // session here. The cached object itself changes, so a later retry keeps
                        // the new id.
                        if (log.SessionID == 0)
                        {
                            log.SessionID = sessionId;
                        }
                        await client.SendApplicationLogAsync(log, appKey);
                        logCache.Remove(log);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// LogDate records local time when the entry is queued, not when it is sent.
        /// </summary>
        internal void AddApplicationLog(string message, string features, string parameters, int sessionId)
        {
            logCache.Add(new logBody
            {
                SessionID = sessionId,
                LogEntry = message,
                Feature = features,
                Parameters = parameters,
                LogDate = DateTime.Now,
            });
        }
    }

    /// <summary>
    /// Writes into one builder held by the instance, so repeated CreateDeviceLog calls on the same
    /// instance return the accumulated text.
    /// </summary>
    internal class DeviceLog
    {
        private readonly StringBuilder logStringBuilder = new();

        /// <summary>
        /// Each group of probes has its own try, so a failure adds an error line and later sections
        /// are still written. When settings is null, its lines are left out.
        /// </summary>
        public string CreateDeviceLog(string displayResourcesDir, UserAppSettings settings)
        {
            try
            {
                if (settings != null)
                {
                    AddDeviceInfoLog("Theme", settings.ThemeIsDark ? "Dark" : "Light");
                    AddDeviceInfoLog("WindowSize", $"{settings.WindowWidth}x{settings.WindowHeight}");
                    AddDeviceInfoLog("LeftPanelWidth", settings.LeftPanelWidth.ToString());
                    AddDeviceInfoLog("RightPanelWidth", settings.RightPanelWidth.ToString());
                    // N2 gives two decimals in the current culture; for example, 0.8 becomes 0.80.
                    AddDeviceInfoLog("LLF", settings.DefaultLLF.ToString("N2"));
                    AddDeviceInfoLog("Grid Decimals", settings.DefaultGridDecimals.ToString("N2"));
                }

                AddDeviceInfoLog("OS", Environment.OSVersion.ToString());

                AddDeviceInfoLog(".NET", Environment.Version.ToString());

                AddDeviceInfoLog("Processor", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? string.Empty);

                AddDeviceInfoLog("Processor Core Count", Environment.ProcessorCount.ToString());

                AddDeviceInfoLog("RevitInstalls", GetInstalledRevitVersions());
            }
            catch (Exception ex)
            {
                AddDeviceInfoLog("Error getting basic Info", ex.Message);
            }

            try
            {
                var totalAvailableMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                // Divides by 1024*1024; for example, 17179869184 bytes gives 16384. Default double
                // formatting may show a fraction.
                var totalAvailableMemoryMegaBytes = (double)totalAvailableMemoryBytes / (1024 * 1024);

                AddDeviceInfoLog("Total Memory (MB)", totalAvailableMemoryMegaBytes.ToString());
            }
            catch (Exception ex)
            {
                AddDeviceInfoLog("Error getting RAM Info", ex.Message);
            }

            AddDeviceInfoLog("Screen Size", $"{SystemParameters.PrimaryScreenWidth}x{SystemParameters.PrimaryScreenHeight}");

            try
            {
                // A blank line separates the summary from the graphics text file, which is copied
                // verbatim when present.
                AddDeviceInfoLineBreak();

                var file = Path.Combine(displayResourcesDir, "GL_DEBUG", "GL.txt");

                if (File.Exists(file))
                {
                    AddDeviceInfoLog(File.ReadAllText(file));
                }
            }
            catch (Exception ex)
            {
                AddDeviceInfoLog("Error getting Graphics Card Info", ex.Message);
            }

            return logStringBuilder.ToString();
        }

        private void AddDeviceInfoLog(string value)
        {
            logStringBuilder.AppendLine(value);
        }

        private void AddDeviceInfoLog(string name, string value)
        {
            var text = string.Format("{0} : {1}", name, value);
            logStringBuilder.AppendLine(text);
        }

        private void AddDeviceInfoLineBreak()
        {
            logStringBuilder.AppendLine("");
        }

        /// <summary>
        /// Joins the subkey names from the native and WOW6432Node roots with commas and skips any
        /// missing root. With no installs the result is an empty string, and a version present
        /// under both roots is listed twice.
        /// </summary>
        private static string GetInstalledRevitVersions()
        {
            var sb = new StringBuilder();

            string[] roots =
            [
                @"SOFTWARE\Autodesk\Revit",
                @"SOFTWARE\WOW6432Node\Autodesk\Revit"
            ];

            foreach (var root in roots)
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root);
                if (key == null)
                {
                    continue;
                }

                var versions = key.GetSubKeyNames();
                foreach (var version in versions)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(", ");
                    }

                    sb.Append(version);
                }
            }

            return sb.ToString();
        }
    }

    internal class ErrorLogger(ICloudClient client, string appKey)
    {
        /// <summary>
        /// Maps the service reply into an ErrorResult; a null exception or any failure of the call
        /// gives null instead of throwing.
        /// </summary>
        internal async Task<ErrorResult> SendApplicationError(string message, Exception ex, string source, string otherInfo, int sessionID)
        {
            if (ex != null)
            {
                var log = CreateExceptionBody(message, ex, source, otherInfo, sessionID);

                var results = new ErrorResult();

                try
                {
                    var r = await client.SendApplicationErrorAsync(log, appKey);
                    results.ErrorCode = r.ErrorCode;
                    results.ID = r.ID;
                    results.Title = r.Title;
                    results.Message = r.Message;
                    // Starts at low and is raised only for the two service levels matched below,
                    // so any other value is reported as low.
                    results.Severity = ErrorSeverity.low;
                    if (r.Severity == Severities.meduim)
                    {
                        results.Severity = ErrorSeverity.meduim;
                    }
                    if (r.Severity == Severities.hi)
                    {
                        results.Severity = ErrorSeverity.high;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
                return results;
            }
            return null;
        }

        /// <summary>
        /// Copies only the outer exception's message, source and stack trace plus the first inner
        /// exception's message; a null stack trace is sent as an empty string.
        /// </summary>
        internal static errorBody CreateExceptionBody(string message, Exception ex, string source, string otherInfo, int sessionID)
        {
            return new errorBody
            {
                SessionID = sessionID,
                Message = message,
                Source = source,
                Parameters = otherInfo,
                ex = new ExceptionBody
                {
                    Message = ex.Message,
                    Source = ex.Source,
                    InnerMessage = ex.InnerException?.Message,
                    StackTrace = ex.StackTrace ?? ""
                },
                Handled = 1
            };
        }
    }

    /// <summary>
    /// Setters are internal, so only this assembly fills these results and other callers can only
    /// read them.
    /// </summary>
    public class ErrorResult
    {
        public int ID { get; internal set; }
        public string ErrorCode { get; internal set; }
        public string Title { get;  internal set; }
        public string Message { get;  internal set; }
        public ErrorSeverity Severity { get; internal set; }
    }
}
