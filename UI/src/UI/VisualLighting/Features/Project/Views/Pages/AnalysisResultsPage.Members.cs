using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Views.Pages;

public sealed partial class AnalysisResultsPage
{
    public ProjectViewModel ViewModel { get; }
}
