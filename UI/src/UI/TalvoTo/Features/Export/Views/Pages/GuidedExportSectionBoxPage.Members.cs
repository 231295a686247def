using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportSectionBoxPage
    {
        // The step's texts: the titles are the guided export's (GuidedExportSectionBoxStepContent), the
        // icons are WPF-UI symbol names.
        private const string SectionBoxHeader = GuidedExportSectionBoxStepContent.SectionBoxTitle;
        private const string SectionBoxDescription = "Adjust the section box of the 3D view in Revit; only what is inside it is exported.";
        private const string SectionBoxIcon = "Cube24";
        private const string ScopeBoxHeader = GuidedExportSectionBoxStepContent.ScopeBoxTitle;
        private const string ScopeBoxDescription = "Select a scope box of the project to set the section box to its extents.";
        private const string ScopeBoxPageIcon = "BorderOutside24";

        /// <summary>The project view model whose section box / scope box the step sets.</summary>
        public ProjectViewModel ViewModel { get; }
    }
}
