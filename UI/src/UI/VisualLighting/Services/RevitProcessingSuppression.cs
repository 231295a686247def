using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UI.VisualLighting.Services;

/// <summary>What the add-in's own document-change handling skips while temporary work runs.</summary>
public enum RevitProcessingSuppressionScope
{
    ImportBoundsRefresh
}

/// <summary>
/// While a lease is held, the add-in's change handling ignores the scope's changes and the listed elements
/// (<see cref="IsSuppressed(ElementId)"/>).
/// </summary>
public static class RevitProcessingSuppression
{
    private static readonly object Gate = new();
    private static readonly List<Lease> Active = new();

    public static Lease? Begin(UIApplication uiApplication, RevitProcessingSuppressionScope scope)
    {
        var lease = new Lease(scope);
        lock (Gate) Active.Add(lease);
        return lease;
    }

    public static bool IsSuppressed(ElementId id)
    {
        lock (Gate)
            foreach (var lease in Active)
                if (lease.ElementIds.Contains(id)) return true;
        return false;
    }

    public sealed class Lease : IDisposable
    {
        internal Lease(RevitProcessingSuppressionScope scope) => Scope = scope;

        public RevitProcessingSuppressionScope Scope { get; }

        internal HashSet<ElementId> ElementIds { get; } = new();

        public void SuppressElementIds(IEnumerable<ElementId> ids)
        {
            lock (Gate) ElementIds.UnionWith(ids);
        }

        public void Dispose()
        {
            lock (Gate) Active.Remove(this);
        }
    }
}
