/*
 * Gives export code the visibility page's busy state, speedup texts and active category overrides,
 * plus calls for a view change and a document close.
 */
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.Interfaces
{
    public interface IExportVisibilityContext
    {
        bool IsSpeedupTextGray { get; }

        bool IsBusy { get; }

        bool IsRecommendationsPresetActive { get; }

        string GuidedSpeedupDescription { get; }

        bool HasGuidedOptimizationSummarySpeedup { get; }

        string TotalCalculationSpeedupText { get; }

        string TotalExportSpeedupText { get; }

        /// <summary>
        /// A read-only map from long keys to overrides, so callers can read it but not change it
        /// through this interface.
        /// </summary>
        IReadOnlyDictionary<long, WarpCategoryCalcOverride> GetActiveVisualFilterOverrides();

        /// <summary>
        /// Unless true is passed, the call is made without asking for the recommendation preset.
        /// </summary>
        void OnViewChanged(long viewId, bool applyRecommendationPreset = false);

        /// <summary>The document closed: drops what the visibility page loaded for it.</summary>
        void ResetForDocumentClose();
    }
}
