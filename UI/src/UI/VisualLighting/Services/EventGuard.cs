using System.Threading;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>
/// Whether the add-in's host-event handlers react to view changes. A page load switches it off
/// (inside its host call) while it replaces the working view, so the switch is not taken for the
/// user's.
/// </summary>
public static class EventGuard
{
    private static int _active = 1;

    public static bool IsActive => Volatile.Read(ref _active) == 1;

    public static void DeactivateUnderCall(UIApplication app) => Volatile.Write(ref _active, 0);

    public static void Activate() => Volatile.Write(ref _active, 1);
}
