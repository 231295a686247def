using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Services;

/// <summary>Lets the user pick elements in the host and hands each picked element to the caller.</summary>
internal static class RevitElementPicker
{
    /// <summary>
    /// Shows <paramref name="prompt"/> as the status, then picks; a cancelled pick (ESC) gives an
    /// outcome that is not handled.
    /// </summary>
    public static async Task<PickOutcome> PickElementsAsync(
        RevitSelectionContext context,
        string prompt,
        Action<string> setStatus,
        Action<Document, Element> onPicked)
    {
        setStatus?.Invoke(prompt);
        var ids = new List<long>();
        try
        {
            await context.RunAsync(app =>
            {
                var uiDocument = app.ActiveUIDocument;
                if (uiDocument == null) return;
                foreach (var reference in uiDocument.Selection.PickObjects(ObjectType.Element, new PointCatraFilter(), prompt))
                {
                    var element = Core.Selection.RevitLinkSelection.GetSourceElement(reference);
                    if (element == null) continue;
                    onPicked?.Invoke(element.Document ?? uiDocument.Document, element);
                    ids.Add(element.Id.Value);
                }
            });
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            return new PickOutcome(false, ids);
        }
        return new PickOutcome(ids.Count > 0, ids);
    }
}
