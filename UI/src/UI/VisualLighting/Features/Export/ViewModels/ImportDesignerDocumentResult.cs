using System.Collections.Generic;
using Warp.Import;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// Результат импорта документа Designer.
    /// </summary>
    public sealed record ImportDesignerDocumentResult(
        long? AnalysisViewId,
        IReadOnlyList<ImportWarning> Warnings);
}
