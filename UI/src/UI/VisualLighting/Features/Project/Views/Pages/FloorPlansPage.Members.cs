using UI.TalvoTo.Features.Project.FloorPlans;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class FloorPlansPage
{
    public FloorPlansViewModel ViewModel { get; }

    /// <summary>The project page's model: it reads the floor plan context (active plan, Visual Lighting fixtures).</summary>
    public ProjectViewModel ProjectViewModel { get; }
}
