using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// What the project page asks of the document session beyond <see cref="IDocumentSessionService" />: the fast-path
/// hydration of a document's data (the session keeps none, so it cannot run: null) and the fixture type rotation.
/// </summary>
public static class DocumentSessionHydration
{
    private static readonly ConditionalWeakTable<IDocumentSessionService, FixtureTypeRotation> Rotations = new();

    extension(IDocumentSessionService session)
    {
        /// <summary>The session's fixture type rotation.</summary>
        public FixtureTypeRotation TypeRotation => Rotations.GetValue(session, _ => new FixtureTypeRotation());

        /// <summary>Hydrated data of the document for the view; the session keeps none, so null (a full load follows).</summary>
        public Task<object?> RunDataHydrationAsync(UIDocument? uiDocument, ElementId? viewId) => Task.FromResult<object?>(null);
    }
}
