using System.Linq;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Can-execute rules of the fixture commands (IsolationCommands, GenericIesCommands).</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>True while an isolation that <see cref="IsolateFixtureFamily" /> applied is in force.</summary>
    private bool isolateActive;

    private bool CanResetIsolation() => isolateActive;

    /// <summary>The fixture commands need loaded fixture rows to act on.</summary>
    private bool HasResults() => _allLightingFixtureItems.Any();
}
