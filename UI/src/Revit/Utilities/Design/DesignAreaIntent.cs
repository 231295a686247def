namespace Revit.Utilities.Design;

/// <summary>
/// What the user last did with a working view's design area, as stored by name on the view:
/// it was never created, or it was created (and so may be updated in place).
/// </summary>
public enum DesignAreaIntent
{
    NeverCreated = 0,
    Created = 1
}
