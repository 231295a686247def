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
    SPHERICAL
  }
}
