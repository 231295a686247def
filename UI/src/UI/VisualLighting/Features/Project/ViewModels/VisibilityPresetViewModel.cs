using System.Collections.Generic;
using System.Linq;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The visibility presets of the visibility page: the default preset (every category on) and the
/// view's own visibility as it was first read ("from the database"), with a backup of the active view
/// taken before a restore.
/// </summary>
public sealed class VisibilityPresetViewModel(VisibilityViewModel visibility, IVisibilityRevitService revitService)
{
    private Dictionary<long, VisibilityMode> _values = new();

    /// <summary>The active view's hidden categories and types before the last restore.</summary>
    public CategoryVisibilitySnapshot Backup { get; private set; }

    /// <summary>Shows every category of <paramref name="target"/> (mode On) in the panel and the view.</summary>
    public void AssignDefaultVisibility(VisibilityViewModel target) =>
        target.ApplyModesAsync(target.AllCategories.ToDictionary(c => c.CategoryId, _ => VisibilityMode.On))
            .FireAndForget(null, nameof(AssignDefaultVisibility));

    public void BackupToActiveView()
    {
        var document = Nice3point.Revit.Toolkit.Context.ActiveDocument;
        Backup = revitService.CaptureVisibilitySnapshot(document, document?.ActiveView);
    }

    /// <summary>Takes the visibility the categories had when the view was first read.</summary>
    public void FillValuesFromDb()
    {
        var (categories, _) = revitService.GetInitialVisibility();
        _values = visibility.AllCategories.ToDictionary(
            c => c.CategoryId,
            c => categories.Contains(c.CategoryId) ? VisibilityMode.On : VisibilityMode.Off);
    }

    public void Assign() => visibility.ApplyModesAsync(_values).FireAndForget(null, nameof(Assign));
}
