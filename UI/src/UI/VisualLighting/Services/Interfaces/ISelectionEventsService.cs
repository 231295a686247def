using System;
using Autodesk.Revit.UI.Events;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>The user's selection changes in the host, for view models that follow the selection.</summary>
public interface ISelectionEventsService
{
    /// <summary>Raised when the user changes the selection in the host.</summary>
    event EventHandler<SelectionChangedEventArgs>? SelectionChanged;
}
