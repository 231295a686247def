namespace Revit.Utilities.Design;

/// <summary>The outcome of applying the design-area decision to a working view.</summary>
public enum DesignAreaActionStatus
{
    /// <summary>A design area was placed where none stood.</summary>
    Created = 0,

    /// <summary>The existing design area was moved to the new bounds.</summary>
    Updated = 1,

    /// <summary>Nothing was changed: the view keeps what it had.</summary>
    KeptAsIs = 2
}
