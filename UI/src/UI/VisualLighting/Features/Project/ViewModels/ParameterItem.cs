namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A host parameter offered for a code-defined filter (<see cref="ProjectViewModel.Parameters" />). No caller reads a member of it yet.</summary>
public sealed class ParameterItem
{
}
