/*
 * Wraps one imported fixture for its details panel, exposing it unchanged through a read-only
 * property set once at construction.
 */
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The details panel of one imported fixture (ProjectViewModel.OpenSelectedFixtureDetails).</summary>
public sealed class SelectedFixtureDetailsViewModel
{
    public SelectedFixtureDetailsViewModel(ProjectImportedFixtureItem fixture, ILogger logger)
    {
        Fixture = fixture;
    }

    public ProjectImportedFixtureItem Fixture { get; }
}
