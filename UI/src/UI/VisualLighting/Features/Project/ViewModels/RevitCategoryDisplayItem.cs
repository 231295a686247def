using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>A category row of the visibility tree, holding its families.</summary>
public sealed partial class RevitCategoryDisplayItem : RevitElementBase
{
    public long CategoryId { get; init; }

    public BuiltInCategory BuiltInCategory => (BuiltInCategory)CategoryId;

    public ObservableCollection<RevitFamilyDisplayItem> Children { get; } = new();

    /// <summary>The mode the guided review recommends (or the user chose) for this category.</summary>
    [ObservableProperty] private VisibilityMode _guidedRecommendationMode = VisibilityMode.On;

    /// <summary>How many elements of the category the loaded view holds.</summary>
    public int InstanceCount { get; set; }

    /// <summary>False for a structural row (e.g. a view filter) that has no check box of its own.</summary>
    public bool HasVisibilityToggle { get; set; } = true;

    /// <summary>The override the designer document stores for this category (Hidden when none).</summary>
    public VisibilityMode StorageMode { get; set; } = VisibilityMode.Hidden;

    /// <summary>True when the designer document stores gray elements under this category.</summary>
    public bool HasStoredGrayElements { get; set; }

    /// <summary>The category's current mode in the view: Off when hidden, else its mode.</summary>
    public VisibilityMode CurrentMode => IsVisible ? Mode : VisibilityMode.Off;

    /// <summary>Adds a family row under this category.</summary>
    public RevitFamilyDisplayItem AddFamily(RevitFamilyDisplayItem family)
    {
        family.ParentCategory = this;
        Children.Add(family);
        return family;
    }
}
