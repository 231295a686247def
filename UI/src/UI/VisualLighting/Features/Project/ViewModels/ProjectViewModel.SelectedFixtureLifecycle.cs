/*
 * BackToProject clears the selected scope item. OpenSelectedFixtureDetails opens a new details
 * view model for a fixture, or clears the details when given null.
 */
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    [RelayCommand]
    private void BackToProject() => SelectedScopeItem = null;

    public void OpenSelectedFixtureDetails(ProjectImportedFixtureItem? fixture) => SelectedFixtureDetails = fixture is null
        ? null
        : new SelectedFixtureDetailsViewModel(fixture, _logger);
}
