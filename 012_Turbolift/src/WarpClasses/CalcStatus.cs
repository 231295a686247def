namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Calculation state; STALE marks results that exist but are out of date.
  /// </summary>
  public enum CalcStatus
  {
    NOTCALCULATED,
    CALCULATED,
    STALE
  }
}
