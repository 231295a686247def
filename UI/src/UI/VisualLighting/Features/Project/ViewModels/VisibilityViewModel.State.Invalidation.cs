using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class VisibilityViewModel
{
    #region Load-Guard Invalidation

    /// <summary>
    /// SP-5 Task-20260609-016c: invalidates every in-flight VisibilityViewModel
    /// load by bumping the completion guard, WITHOUT touching the category list
    /// or the active-filter mode (unlike <see cref="ResetForAllCategoriesRefresh"/>
    /// which also empties the lists and resets IsNot3DView).
    ///
    /// Called on document-clear (independent of tab) so that a load still running
    /// from a just-closed document cannot write its result — in particular the
    /// EXPORT (designer) document's fresh-open seed — into the NEW document's
    /// tree after the clear. The caller (AppStateService.InitializeAppStateOnOpen)
    /// immediately launches its own <see cref="ApplyStateToggleViewVisibilityAsync"/>,
    /// whose own Begin() supersedes this bump and becomes the authoritative
    /// refresh for the new document — avoiding the triple p95 latency cost the
    /// stale-document-close bound investigation
    /// (Task-20260605-006-timing-and-invariant-ABCD-close-open-DONE) quantified
    /// for invalidate+re-Begin every time the Project tab is re-activated.
    /// </summary>
    /// <usage journey>Project invalidation guard.</usage>
    public void Invalidate()
    {
        // Only bumps the generation. The category lists and filter mode stay as they are until the
        // next Begin() supersedes this.
        _loadGuard.Invalidate();
    }

    #endregion
}
