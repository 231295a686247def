namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Grid outline type: POLYGON presumably closed, POLYLINE presumably open.
  /// </summary>
  public enum GridBoundaryType
  {
    POLYGON,
    POLYLINE,

    // Other spellings the callers use for the same values (same value, no new number).
    Default = POLYGON
  }
}
