namespace Office.CoordinationModel.ViewSpace;

/// <summary>
/// A section view's projection (origin, scale, generation) as handed to
/// <c>IProjectSectionContext</c> implementers. The project page keeps no section drawable, so no
/// member is read yet.
/// </summary>
public sealed class Projection
{
}
