namespace Turbolift
{
  /// <summary>
  /// Component state reported through BroadcastStatus and RequestStatus.
  /// </summary>
  public enum WarpStatus
  {
    CLOSED,
    OPEN,
    BUSY,
    READY,

    // Other spellings the callers use for the same states (same value, no new number).
    Closed = CLOSED,
    Off = CLOSED,
    Open = OPEN,
    ConnectedEngine = OPEN,
    Updating = BUSY,
    Ready = READY,
    // The bridge answers a ping with Ready; the designer's heartbeat reads it as ConnectedBridge.
    ConnectedBridge = READY
  }
}
