/*
 * Exposes the project page's state to the export workflow: the current section and guided target
 * step, the scope and scope box, flags for which guided steps show, and counts for guided
 * summaries. It also offers calls that stage or adopt a working view and refresh or reload after
 * changes, and it raises PropertyChanged so bound export views can follow these values.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportProjectContext : INotifyPropertyChanged
    {
        ProjectSection CurrentSection { get; set; }

        /// <summary>
        /// Nullable, so the export may hold no target step at all.
        /// </summary>
        GuidedExportStepId? GuidedExportTargetStepId { get; set; }

        GuidedExportScope GuidedScope { get; }

        ScopeBoxOption SelectedScopeBox { get; }

        bool IsGuidedLevelsRoomsScope { get; }

        bool IsGuidedSectionBoxScope { get; }

        bool IsGuidedDesignAreaManuallyAdjusted { get; }

        bool IsGuidedSceneSelectionModified { get; }

        bool HasVisualLightScenes { get; }

        bool ShowGuidedViewStep { get; }

        bool ShowGuidedDesignAreaStep { get; }

        bool ShowFooterFloorCeiling { get; }

        bool ShowGuidedLightsStep { get; }

        bool ShowGuidedResultsStep { get; }

        bool ShowGuidedRecommendationsStep { get; }

        /// <summary>
        /// Counts for the guided summaries; each visible and total pair gives a ratio such as 12 of
        /// 40.
        /// </summary>
        int GuidedSelectedLevelCount { get; }

        int GuidedSelectedRoomCount { get; }

        int GuidedVisibleInstancesCount { get; }

        int GuidedTotalInstancesCount { get; }

        int GuidedVisibleDefinitionsCount { get; }

        int GuidedTotalDefinitionsCount { get; }

        int GuidedCalcZoneExportedCount { get; }

        int GuidedCalcZoneLockedCount { get; }

        /// <summary>
        /// Returns synchronously, while AdoptWorkingViewAsync is awaited. Both take the view and
        /// the view it came from, and forceTransientStateRestore defaults to false.
        /// </summary>
        void StageWorkingView(long viewId, long sourceViewId, bool forceTransientStateRestore = false);

        Task AdoptWorkingViewAsync(long viewId, long sourceViewId, bool forceTransientStateRestore = false);

        void CancelUserViewSwitch();

        Task RefreshGuidedBoundsSummaryFromCurrentViewAsync(bool sectionBoxActive);

        void InvalidateMaterialsCache();

        void ReloadActiveSectionAfterReset();

        /// <summary>The export switched the host's view (import, analysis view): the project page re-reads what depends on it.</summary>
        void NotifyAfterViewSwitch();
    }
}
