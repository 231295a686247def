/*
 * Exposes the export view model that the view step's page works with.
 */
using UI.VisualLighting.Features.Export.ViewModels;

namespace UI.TalvoTo.Features.Export.Views.Pages
{
    public sealed partial class GuidedExportViewPage
    {
        public ExportViewModel ViewModel { get; }
    }
}
