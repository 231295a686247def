namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// A view model whose Revit work runs through external events; the add-in's start calls
/// <see cref="InitializeExternalEvents"/> once those events can be raised.
/// </summary>
public interface IRequiresExternalEventInit
{
    void InitializeExternalEvents();
}
