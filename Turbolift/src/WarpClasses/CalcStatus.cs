namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Calculation state; STALE marks results that exist but are out of date.
  /// </summary>
  public enum CalcStatus
  {
    NOTCALCULATED,
    CALCULATED,
    STALE,
    Unsupported,

    // Other spellings the callers use for the same states (same value, no new number).
    None = NOTCALCULATED,
    Uncalculated = NOTCALCULATED,
    SIMULATION_UNSOLVED = NOTCALCULATED,
    Calculated = CALCULATED,
    HasResults = CALCULATED
  }
}
