using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel : ObservableObject
    , IFilterViewModel // Interface implementation: Provides explicit contract for filtering, loading, and selection operations within the VisibilityViewModel.
    , IExportVisibilityContext
    , IUiDocumentStateReset // Interface implementation: Provides explicit contract for resetting transient UI document state before deferred providers rebind.
{
    #region Preset & Recommended Families

    /// <summary>
    /// An optional, fixed set of fully-qualified family names that the
    /// Lighting Recommended preset should narrow to within its preset
    /// categories, in addition to the always-recommended baseline of
    /// direct fixture families (see <see cref="IRevitVisibilityService.LightingFixtureCategories"/>).
    ///
    /// When set, the recommended preset no longer leaves preset
    /// categories untouched: those categories become "driven" — their
    /// elements are filtered to only these explicitly-named families,
    /// plus the direct fixture baseline. The EXPORT (designer) document
    /// mirrors the same narrowing 1:1 (location toggle shortcut), using its
    /// OWN name set (<see cref="_recommendedExportFamilyNames"/>) — and NO
    /// heuristics on either side: each document's driven set is EXACTLY its
    /// configured list.
    ///
    /// Setting it REPLACES the active Lighting Recommended state (the
    /// dirty indicator is shown and any in-progress batch stamping is
    /// invalidated). Tests typically pass a small, distinctive set (e.g.
    /// a couple of Mass/leaf family names) so the narrowing is observable
    /// without leaving more than a handful of symbols visible.
    /// Calling with <c>null</c> clears the explicit list and restores the
    /// default "driven = all fixture families" behaviour on both documents.
    /// </summary>
    /// <usage journey>Project → reopen preset tab (baseline/overlay contract).</usage>
    public void SetRecommendedFamilyNames(ISet<string>? familyNames)
    {
        // Only the same set instance short-circuits here. A new set with equal contents is still
        // stored and still triggers a reapply, unlike the three sibling setters, which normalize
        // first and compare contents.
        if (ReferenceEquals(_recommendedFamilyNames, familyNames))
            return;

        // The preview lists at most the first five names, so a long configured list stays bounded
        // in the log line. For a null or empty set it logs a fixed marker instead.
        _logger.LogInformation(
            "Recommended family narrowing set to {Count} configured name(s) [{Preview}]",
            familyNames?.Count ?? 0,
            familyNames == null || familyNames.Count == 0
                ? "about:RECOMMENDED_FAMILY_NAMES"
                : string.Join(", ", familyNames.Take(5)));

        // The set is stored as given, not normalized. Later changes the caller makes to that set
        // object are therefore visible to the preset gates.
        _recommendedFamilyNames = familyNames;
        // Notify before the reapply below, so bindings see the new lists even when the preset is
        // not the active filter.
        NotifyPresetListsChanged();

        // The narrowing redefines what "recommended" means, so any
        // previously-applied stamping (and an open preset) is stale —
        // mirror the reset performed when filter settings are reset.
        // Reapply only matters while the preset is the ACTIVE FILTER — the
        // guided-review preset can stay open across narrowing changes, and
        // toggling off→on would reload build-time stamps over user edits.
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // These three steps mark the preset dirty and drop both the applied flag and any
            // unsaved batch stamping. This is the same reset used when filter settings are reset.
            _isLightingRecommendationModified = true;
            _isPresetApplied = false;
            ClearUnsavedPresetStamping();

            // With no categories loaded there is nothing to stamp. The state stays marked
            // modified, and the next load's preset check picks it up.
            if (_allCategories.Count > 0)
            {
                // Clear the modified flag just before the reapply, because a fresh stamp makes the
                // preset current again.
                _isLightingRecommendationModified = false;
                // This is fire-and-forget. ApplyStateToggleAsync logs its own failures and always
                // ends the Revit operation it began.
                _ = ApplyStateToggleAsync(true);
            }
        }
    }

    /// <summary>
    /// A fixed set of direct lighting-fixture category names that the
    /// lighting preset must always hand to the designer document and show in
    /// the designer/export tree, independent of location context
    /// (see FEAT-LIGHTING-CATEGORY-INTERSECT-001).
    ///
    /// Why this exists (distinct from <see cref="SetRecommendedFamilyNames"/>):
    /// the recommended narrowing seed only narrows each preset category down
    /// to an explicit family subset (meshes, GLOBAL_XL_F LMPENP-style
    /// recommended families that the other path already handled); it does NOT
    /// guarantee these direct fixture categories are even delivered to the
    /// designer document. The production preset's full complexity-ranked
    /// recommended-category set can fail to overlap either document's
    /// loadable/visible intersection, so with no direct LuxSpot/Lightolier
    /// fixtures in the model the designer document would never receive the
    /// explicit lighting vendor families that the authoritative family/type
    /// intersection requires — and in a parity/live model with real
    /// fixtures, LuxSpot/Lightolier were documented as dropping out
    /// entirely. This set is force-applied at the front door of the lighting
    /// preset's intersection pipeline: it is unioned into both the
    /// designer-side (working = designer) family/type allow-set and the
    /// export-side (working = export) family/type allow-set, AFTER the
    /// complexity ranking/selection and the recommended narrowing seed are
    /// computed, and BEFORE the explicit XL/LMPENP-style recommended
    /// narrowing and the exact export-sequence family-type subset are applied
    /// — so the narrowed subset is by construction a subset of
    /// these forced names (no regression), and the full unioned sets are
    /// already a 1:1 mirrored id set across working sidecars (addition is
    /// mirror-safe by construction; the existing working mirror-equality
    /// wrapper re-verifies it). Only switches actually LOADED in the
    /// designer/working document ever stamp, which is exactly the guarantee
    /// the parity probe was missing.
    ///
    /// Scope / non-goals: this is NOT a change to which export-sequence
    /// family/types the export-side sidecar carries (that membership and the
    /// 77-family/227-type export parity invariant are untouched — the forced
    /// names are applied AFTER the exact family-type subset narrowing on the
    /// export side, so they cannot alter that invariant, they only make the
    /// designer side non-empty). Passing <c>null</c> or an empty/whitespace
    /// set disables the force-apply entirely (existing narrowing unchanged —
    /// tests that don't opt in see no behavior change, exactly as with
    /// <see cref="SetRecommendedFamilyNames"/>).
    /// </summary>
    /// <usage journey>Project → reopen preset tab.</usage>
    public void SetForcedLightingCategoryNames(ISet<string>? categoryNames)
    {
        // Null, empty or whitespace input normalizes to an empty set. Comparing that with the
        // stored set is what makes "disable" a no-op once the set is already empty.
        var normalized = NormalizeFamilyScopeSet(categoryNames);
        // Content equality, not reference equality, so re-sending the same names does not restamp
        // the preset.
        if (normalized.SetEqualsSafe(_forcedLightingCategoryNames))
            return;

        _logger.LogInformation(
            "Forced lighting category name set updated (count={Count})",
            normalized.Count);

        // The normalized copy is stored, so later changes to the caller's set have no effect here.
        _forcedLightingCategoryNames = normalized;
        NotifyPresetListsChanged();

        // Mirror SetRecommendedFamilyNames: forcing categories in/out can
        // change loadable/stamped sets, so drop a stale applied preset.
        // Only while the preset is active — see SetRecommendedFamilyNames.
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // This is the same stale-preset reset as SetRecommendedFamilyNames. Keep the four
            // setters in step when changing one.
            _isLightingRecommendationModified = true;
            _isPresetApplied = false;
            ClearUnsavedPresetStamping();

            // The reapply is skipped until categories exist. Until then the modified flag stays
            // true.
            if (_allCategories.Count > 0)
            {
                _isLightingRecommendationModified = false;
                _ = ApplyStateToggleAsync(true);
            }
        }
    }

    /// <summary>
    /// The designer document's explicit lighting-recommendation family
    /// name set — mirrors <see cref="_recommendedFamilyNames"/> for the
    /// EXPORT (designer) column. When set, the designer-side recommended
    /// narrowing (the location toggle SHORTCUT to Export) drives each
    /// preset category down to exactly this name set (∩ the document's
    /// loadable canon) — no baseline, no heuristics. The export preview
    /// viewport's stamp reasserts the export side's own set at every visible
    /// stamping phase. Passing <c>null</c> treats the designer document as
    /// driven by its own discovered loadable recommended families (×2
    /// runtime chain: XL + LMPENP) — NOT a mirrored/shared name list.
    /// </summary>
    /// <usage journey>Project → export columns locked by Design selection → reopen preset tab.</usage>
    public void SetExportRecommendedFamilyNames(ISet<string>? familyNames)
    {
        // Normalize before comparing, so sets that differ only in ways the comparer ignores count
        // as unchanged.
        var normalized = NormalizeFamilyScopeSet(familyNames);
        if (normalized.SetEqualsSafe(_recommendedExportFamilyNames))
            return;

        _logger.LogInformation(
            "Export recommended family narrowing set configured (count={Count})",
            normalized.Count);

        // The export set is kept separate from _recommendedFamilyNames. Each document's driven set
        // comes only from its own list.
        _recommendedExportFamilyNames = normalized;
        NotifyPresetListsChanged();

        // Reapply only matters while the preset is the ACTIVE FILTER — the
        // guided-review preset can stay open across narrowing changes, and
        // toggling off→on would reload build-time stamps over user edits.
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // Invalidate the applied preset and its unsaved stamps before the optional reapply
            // below.
            _isLightingRecommendationModified = true;
            _isPresetApplied = false;
            ClearUnsavedPresetStamping();

            if (_allCategories.Count > 0)
            {
                // The flag is reset only when the reapply actually runs. Otherwise it stays set
                // for the next load.
                _isLightingRecommendationModified = false;
                _ = ApplyStateToggleAsync(true);
            }
        }
    }

    /// <summary>
    /// The designer document's explicit lighting-fixture category name
    /// force-set — mirrors <see cref="_forcedLightingCategoryNames"/> for the
    /// EXPORT (designer) column. Does NOT drive the chain (the configured list
    /// drives it) — the production designer path force-applies the preset's
    /// configured categories regardless of location.
    /// </summary>
    /// <usage journey>Project → export columns locked by Design selection → reopen preset tab.</usage>
    public void SetExportForcedLightingCategoryNames(ISet<string>? categoryNames)
    {
        // An empty or null input becomes an empty ordinal set, which is the "disabled" state.
        var normalized = NormalizeFamilyScopeSet(categoryNames);
        if (normalized.SetEqualsSafe(_forcedLightingExportCategoryNames))
            return;

        _logger.LogInformation(
            "Export forced lighting category name set updated (count={Count})",
            normalized.Count);

        // Store the normalized copy, then notify, then reapply if active. This order matches the
        // other three setters.
        _forcedLightingExportCategoryNames = normalized;
        NotifyPresetListsChanged();

        // Mirror SetForcedLightingCategoryNames/SetExportRecommendedFamilyNames:
        // forcing export categories in/out can change loadable/stamped sets, so
        // drop a stale applied preset. Only while the preset is active — see
        // SetRecommendedFamilyNames.
        if (_filterMode == CategoryFilterMode.LightingRecommendation)
        {
            // The reset sequence is identical to the other preset setters, so keep them in step.
            _isLightingRecommendationModified = true;
            _isPresetApplied = false;
            ClearUnsavedPresetStamping();

            if (_allCategories.Count > 0)
            {
                // This is a fire-and-forget reapply, and only while categories are loaded.
                _isLightingRecommendationModified = false;
                _ = ApplyStateToggleAsync(true);
            }
        }
    }

    #endregion
}
