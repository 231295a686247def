/*
 * Gives import code the saved-document flag, the designer document and the calc grid summaries,
 * with change notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Import.Application;

namespace UI.VisualLighting.Features.Project.Interfaces
{
    public interface IProjectImportContext : INotifyPropertyChanged
    {
        bool HasSavedDesignerDocument { get; }

        IReadOnlyList<CalcGridSummary> CalcGridSummaries { get; }

        WarpDesignerDocument DesignerDocument { get; }
    }
}
