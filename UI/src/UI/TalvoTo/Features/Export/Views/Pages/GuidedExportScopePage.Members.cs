using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportScopePage
    {
        /// <summary>The project view model whose guided scope the step sets (the page binds through it).</summary>
        public ProjectViewModel ViewModel { get; }
    }
}
