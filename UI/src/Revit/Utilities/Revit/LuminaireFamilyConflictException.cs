namespace Revit.Utilities.Revit;

/// <summary>
/// A Revit family of the same name as a luminaire being imported is in the way (open in the
/// Family Editor, or a different family under that name), so the import cannot load it.
/// </summary>
public sealed class LuminaireFamilyConflictException(string familyName, Exception? innerException = null)
    : InvalidOperationException($"The Revit family '{familyName}' conflicts with a luminaire being imported.", innerException)
{
    public string FamilyName { get; } = familyName;
}
