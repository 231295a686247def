using System.Collections.ObjectModel;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A family row of the visibility tree, holding its types.</summary>
public sealed class RevitFamilyDisplayItem : RevitElementBase
{
    public ObservableCollection<RevitFamilyTypeDisplayItem> Children { get; } = new();

    public RevitCategoryDisplayItem ParentCategory { get; set; }

    /// <summary>Adds a type row under this family.</summary>
    public RevitFamilyTypeDisplayItem AddType(RevitFamilyTypeDisplayItem type)
    {
        type.ParentFamily = this;
        Children.Add(type);
        return type;
    }
}
