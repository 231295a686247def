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
    READY
  }
}
