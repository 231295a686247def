namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Reply to a SendCommandAsync call.
  /// </summary>
  public enum AcknowledgmentStatus
  {
    Acknowledged,
    Busy,
    InvalidRequest,
    Error
  }
}
