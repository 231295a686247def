namespace Turbolift
{
    /// <summary>
    /// Class containing details of data in a <see cref="IClientBridgeConnection.ReceiveDataEventHandler"/>
    /// </summary>
    public class ReceiveDataEventArgs : EventArgs
    {
        /// <summary>
        /// The source of the data
        /// </summary>
        public WarpComponent Source { get; private set; }

        /// <summary>
        /// The type of the data received
        /// </summary>
        public WarpPayloadType PayloadType { get; private set; }

        public ReceiveDataEventArgs(WarpComponent sender, WarpPayloadType payloadType)
        {
            Source = sender;
            PayloadType = payloadType;
        }
    }
}
