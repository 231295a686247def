namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A fixture imported into the project, as the fixture details open it. No caller reads a member of it yet.</summary>
public sealed class ProjectImportedFixtureItem
{
}
