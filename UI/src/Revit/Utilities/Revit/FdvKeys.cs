namespace Revit.Utilities.Revit;

/// <summary>Names of the view settings (see <see cref="ViewFdvSettingExtensions"/>) the Project page reads.</summary>
public static class FdvKeys
{
    /// <summary>The design-area selection a working view was made for.</summary>
    public const string ProjSelection = "ProjSelection";

    /// <summary>The calculation phase of a working view: a position 1..N in the ordered phases, or -2 for none.</summary>
    public const string ViewCalcPhase = "ViewCalcPhase";

    /// <summary>The dollhouse switch of a view.</summary>
    public const string DollhouseEnabled = "DollhouseEnabled";

    /// <summary>The element ids the dollhouse hides in a view (comma separated).</summary>
    public const string DollhouseHiddenIds = "DollhouseHiddenIds";
}
