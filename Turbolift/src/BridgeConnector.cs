/*
 * Opens a client pipe connection for a guid and caller, turning any exception from the
 * ClientPipeConnection constructor into a null result.
 */
using System.IO.Pipes;
using Serilog;
using Turbolift.WarpClasses;

namespace Turbolift
{
    public class BridgeConnector
    {
        // -------------------------------- Client --------------------------------------
        public static IClientBridgeConnection? TryConnectClient(Guid guid, WarpComponent caller)
        {
            try { return new ClientPipeConnection(guid, caller); }
            catch (Exception) { return null; }
        }
    }
}
