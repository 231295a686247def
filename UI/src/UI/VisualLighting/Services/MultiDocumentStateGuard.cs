using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Services;

/// <summary>
/// Which project the state of <typeparamref name="T"/> belongs to: the key of the active project
/// document (null while none is open), so the owner can drop or reload its state when it changes.
/// </summary>
public sealed partial class MultiDocumentStateGuard<T> : ObservableObject
{
    [ObservableProperty]
    private string? _activeDocumentKey;

    /// <summary>The host's active document changed (null: no project open).</summary>
    public void SetActiveDocument(Document? document)
    {
        var key = document is null || document.IsFamilyDocument ? null : ProjectDocumentIdentity.GetKey(document);
        if (!ProjectDocumentIdentity.KeysEqual(ActiveDocumentKey, key))
            ActiveDocumentKey = key;
    }
}
