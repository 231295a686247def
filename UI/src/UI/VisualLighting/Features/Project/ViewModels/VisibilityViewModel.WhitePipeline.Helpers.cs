using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region White Preset Helpers

    /// <summary>
    /// Shared GRAY expansion predicate — the single source of truth for "does writing
    /// <paramref name="item"/> to <see cref="VisibilityMode.Gray"/> change anything?"
    /// Hoisted from the former EvaluateExportWhiteExpansion-local idempotence gate
    /// and reused by the stale RULE 9' "different at entry" selector
    /// (<see cref="ComputeExportPresetContractNames"/>) — one predicate, no copy-pasted
    /// canon. Returns the GRAY candidate to actually write when
    /// expanding, or <c>null</c> when this item's expansion is a no-op and must not be
    /// selected, counted, or re-written: a zero-descendant category promoted only by
    /// being a Filter structural ancestor (the Furniture Systems / Specialty Equipment
    /// class), or one whose stored mode is already a sticky override (!= Hidden) — re-
    /// writing those would no-op the static popup markers and strand the designer canvas
    /// off-contract, the exact COV-3 failure class on expanded documents.
    /// </summary>
    /// <usage journey>Project expansion predicate.</usage>
    private static VisibilityMode? GetExportGrayExpansionCandidate(RevitCategoryDisplayItem item)
    {
        // A Filter category with no toggle is present only as a structural ancestor. Expanding it
        // changes nothing.
        bool isFilterAncestorExpansion = !item.HasVisibilityToggle
            && item.Element.CategoryType == CategoryType.Filter;
        // A stored mode other than Hidden is kept as the candidate. Only Hidden is replaced by
        // Gray.
        var candidateMode = item.StorageMode != VisibilityMode.Hidden
            ? item.StorageMode
            : VisibilityMode.Gray;
        // Writing is worthwhile only when the item still stores Hidden, or when it already has
        // stored gray elements.
        bool changesSomething = !isFilterAncestorExpansion
            && (item.StorageMode == VisibilityMode.Hidden || item.HasStoredGrayElements);
        // Null tells callers to skip the item entirely: do not select it, count it or write it.
        return changesSomething ? candidateMode : null;
    }

    #endregion
}
