/*
 * Lets import code drive the project page. It lists and queries analysis rooms, builds a luminaire
 * status context for an import preview from the designer and export documents, enables scenes, and
 * selects a room, the results filter or the schedule.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Project.Interfaces
{
    public interface IProjectImportNavigation : INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs are unnamed tuples, read as Item1 (long) and Item2 (string).
        /// </summary>
        IReadOnlyList<(long, string)> AllAnalysisRoomNames { get; }

        Task<ImportPreviewLuminaireStatusContext> BuildImportPreviewLuminaireStatusContextAsync(WarpDesignerDocument designerDoc, WarpRevitDocument originalExportDoc);

        Task<IReadOnlyList<(long, string)>> QueryNavigableAnalysisRoomsAsync();

        /// <summary>
        /// A nullable bool whose default, null, is a third choice besides true and false.
        /// </summary>
        void RequestEnableAllScenes(bool? includeRevitScene = null);

        void SelectAnalysisRoom(long roomId);

        void SelectCalculationResultsFilter();

        void SelectLightingSchedule();
    }
}
