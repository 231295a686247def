namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A lighting fixture family parameter (colour / level / label view, <see cref="ProjectViewModel.Level0Parameters" />). No caller reads a member of it yet.</summary>
public sealed class FamilyParameterItem
{
}
