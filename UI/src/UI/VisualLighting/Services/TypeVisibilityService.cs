/*
 * Hides or shows one visibility-tree row in the active view. The mode is reduced to a hide flag,
 * and the write runs in a single transaction through an external event handler on the host's API
 * thread.
 */
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit.External.Handlers;
using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Services;

/// <summary>Shows or hides a visibility-tree row (category, family or type) in the host's active view.</summary>
public static class TypeVisibilityService
{
    private static AsyncEventHandler _handler;

    public static Task SetTypeModeAsync(RevitElementBase item, VisibilityMode mode)
    {
        // Hide, Hidden and Off mean hide; every other mode shows the row.
        var hide = mode is VisibilityMode.Hide or VisibilityMode.Hidden or VisibilityMode.Off;
        // The handler is created on the first call and reused by all later calls.
        _handler ??= new AsyncEventHandler();
        return _handler.RaiseAsync(app =>
        {
            var view = app.ActiveUIDocument?.ActiveView;
            // Without an active view the task completes with no change.
            if (view == null) return;
            using var transaction = new Transaction(view.Document, "Visibility");
            transaction.Start();
            // A row of any other type still opens and commits an empty transaction.
            switch (item)
            {
                case RevitCategoryDisplayItem category:
                    VisibilityRevitService.TrySetCategoryHidden(view, category.CategoryId, hide);
                    break;
                case RevitFamilyDisplayItem family:
                    // A family row applies the same flag to each of its child types in turn.
                    foreach (var type in family.Children)
                        VisibilityRevitService.TrySetTypeHidden(view, type.FamilyTypeId, hide);
                    break;
                case RevitFamilyTypeDisplayItem type:
                    VisibilityRevitService.TrySetTypeHidden(view, type.FamilyTypeId, hide);
                    break;
            }
            transaction.Commit();
        });
    }
}
