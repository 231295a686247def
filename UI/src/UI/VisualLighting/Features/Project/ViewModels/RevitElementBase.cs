using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// A row of the visibility tree (category, family or family type): its name, whether it shows in the
/// view, its visibility mode and the mode it had when the tree was loaded.
/// </summary>
public abstract partial class RevitElementBase : ObservableObject
{
    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _isVisible = true;
    [ObservableProperty] private VisibilityMode _mode = VisibilityMode.On;

    /// <summary>The mode the row had when it was loaded.</summary>
    public VisibilityMode OriginalMode { get; set; } = VisibilityMode.On;

    /// <summary>True once the row's mode differs from <see cref="OriginalMode"/>.</summary>
    public bool HasVisibilityChangesFromOriginal { get; set; }

    public CategoryType CategoryType { get; set; } = CategoryType.Model;

    /// <summary>The row whose visibility state a check box edits (the row itself).</summary>
    public RevitElementBase Element => this;
}
