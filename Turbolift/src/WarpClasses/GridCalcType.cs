namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Calculation mode for a grid. Values are implicit, so new members go at the end.
  /// </summary>
  public enum GridCalcType
  {
    NORMAL,
    TVILLUMINANCE,
    MAXILLUMINANCE,
    UGR,
    SPHERICAL,

    // Other spellings the callers use for the same values (same value, no new number).
    // The designer's illuminance grid ("ray calc type") is the normal grid.
    Indoor = NORMAL
  }
}
