using System;
using System.Linq;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The members of the interfaces the export view model implements (IExportSceneDocumentContext,
/// IGuidedExportShellContext, IRequiresExternalEventInit) that no other partial file declares.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>Whether the export scene list has the scene checked; null when the scene is not listed.</summary>
    public bool? GetSceneSelected(Guid sceneId) =>
        _exportSceneItems?.FirstOrDefault(i => i.Id == sceneId)?.IsSelected;

    /// <summary>Checks or unchecks a listed export scene (the item's own callback records the change).</summary>
    public void SetSceneSelected(Guid sceneId, bool isSelected)
    {
        var item = _exportSceneItems?.FirstOrDefault(i => i.Id == sceneId);
        if (item is not null)
            item.IsSelected = isSelected;
    }

    public void CompleteGuidedExportWalkthrough() => IsGuidedExportWalkthroughComplete = true;

    /// <summary>The constructor makes the external-event service ready; nothing is left to do here.</summary>
    public void InitializeExternalEvents()
    {
    }
}
