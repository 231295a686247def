namespace Turbolift.WarpClasses
{
  /// <summary>
  /// Grid outline type: POLYGON presumably closed, POLYLINE presumably open.
  /// </summary>
  public enum GridBoundaryType
  {
    POLYGON,
    POLYLINE
  }
}
