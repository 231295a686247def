using Autodesk.Revit.DB;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using VelreBex.Revit;

namespace Warp.Import;

/// <summary>Makes a view the user created the export's reference view: it carries the project's designer document.</summary>
public static class ReferenceViewAdoptionService
{
    /// <summary>The designer document kept in the project's Visual data storage; null when it has none.</summary>
    public static WarpDesignerDocument? GetReferenceDocument(Document doc) => DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);

    /// <summary>
    /// Stores the designer document on the view (in its own transaction) and, with
    /// <paramref name="relocateOutOfPreferredCategory"/>, takes it out of the template that would
    /// hide its scenes. False when the view cannot carry it (a template, or not a 3D view).
    /// </summary>
    public static bool AdoptCreatedViewAsReference(View view, WarpDesignerDocument document, bool relocateOutOfPreferredCategory)
    {
        if (view is not View3D || view.IsTemplate || document is null)
            return false;
        var doc = view.Document;
        using var tx = new Transaction(doc, "Visual: Adopt reference view");
        tx.Start();
        if (relocateOutOfPreferredCategory && view.ViewTemplateId != ElementId.InvalidElementId)
            view.ViewTemplateId = ElementId.InvalidElementId;
        bool stored = ExtensibleStorage.StoreWarpDesignerDocument(document, view);
        tx.Commit();
        return stored;
    }
}
