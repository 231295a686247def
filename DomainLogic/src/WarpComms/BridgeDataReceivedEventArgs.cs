/*
 * Carries one received pipe payload to DataReceived subscribers, with its payload type and sending
 * component.
 */
using Turbolift;

namespace DomainLogic.WarpComms
{
    public class BridgeDataReceivedEventArgs : EventArgs
    {
        public required object Data { get; init; }
        public required WarpPayloadType PayloadType { get; init; }
        public required WarpComponent Source { get; init; }
    }
}
