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
    Error,
    Rejected,

    // Other spellings the bridge uses for the same replies (same value, no new number).
    Ok = Acknowledged,
    Failed = Error
  }
}
