using System;
using System.Reflection;
using System.Threading.Tasks;
using CloudStateService;

namespace UICore.CloudState
{
    /// <summary>
    /// Opens and closes the application session on the cloud-state service. The session start
    /// carries the device report (settings, machine, memory, graphics) built by DeviceLog.
    /// </summary>
    internal class SessionLogger(ICloudClient client, string appKey)
    {
        private int sessionId;

        /// <summary>Starts the session for the user and returns the id the service gave it.</summary>
        internal async Task<int> StartApplicationSession(int visualUserId, UserAppSettings settings)
        {
            var session = new sessionBody
            {
                UserID = visualUserId,
                AppVersion = (Assembly.GetEntryAssembly() ?? typeof(SessionLogger).Assembly).GetName().Version?.ToString() ?? string.Empty,
                MachineName = Environment.MachineName,
                // Display resources (the graphics report under GL_DEBUG) sit beside the program.
                DeviceInfo = new DeviceLog().CreateDeviceLog(AppDomain.CurrentDomain.BaseDirectory, settings),
                StartDate = DateTime.Now,
            };
            var response = await client.StartApplicationSessionAsync(session, appKey);
            sessionId = response.SessionID;
            return sessionId;
        }

        /// <summary>Ends the open session; without one nothing is sent.</summary>
        internal async Task EndApplicationSession()
        {
            if (sessionId <= 0)
            {
                return;
            }
            await client.EndApplicationSessionAsync(sessionId, appKey);
            sessionId = 0;
        }
    }
}
