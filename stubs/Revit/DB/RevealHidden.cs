// Stand-in for the host's "reveal hidden elements" temporary view mode (the in-memory CAD host).
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>Whether a view shows its hidden elements (reveal-hidden mode); it changes no element's hidden state.</summary>
    public static class RevealHiddenModeExtensions
    {
        private static readonly ConditionalWeakTable<View, StrongBox<bool>> Modes = new();

        public static void EnableRevealHiddenMode(this View view) => Modes.GetOrCreateValue(view).Value = true;

        public static void DisableRevealHiddenMode(this View view) => Modes.GetOrCreateValue(view).Value = false;

        public static bool IsRevealHiddenModeEnabled(this View view) => Modes.TryGetValue(view, out var mode) && mode.Value;
    }
}
