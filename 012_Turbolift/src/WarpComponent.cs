namespace Turbolift
{
  /// <summary>
  /// Pipe endpoints. Values are implicit, so append new members only.
  /// </summary>
  public enum WarpComponent
  {
    BRIDGE,
    VIEWER,
    DESIGNER,
    REVIT,
    ALL,
    ENGINE
  }
}
