using UI.VisualLighting.Features.Project.ViewModels;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Check boxes of the visibility tree that stand for their parent: a family with a single type edits
/// that family, a category with a single family edits that category; any other row edits itself.
/// </summary>
public static class ConnectedCheckboxBehavior
{
    public static RevitElementBase GetEffectiveItem(RevitElementBase item) => item switch
    {
        RevitFamilyTypeDisplayItem { ParentFamily: { Children.Count: 1 } family } => GetEffectiveItem(family),
        RevitFamilyDisplayItem { ParentCategory: { Children.Count: 1 } category } => category,
        _ => item
    };
}
