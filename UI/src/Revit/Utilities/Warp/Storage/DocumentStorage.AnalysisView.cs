using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.Utilities.Revit;

namespace Revit.Utilities.Warp.Storage;

public static partial class DocumentStorage
{
    /// <summary>
    /// Keeps <paramref name="analysisViewId" /> as the document's analysis view (the data storage's analysis view id),
    /// in <paramref name="storage" /> or the Visual data storage, made when missing; outside a transaction it opens
    /// its own. <paramref name="storageCreated" /> tells whether the data storage had to be made. True when stored.
    /// </summary>
    public static bool PersistAnalysisViewAssociation(Document doc, DataStorage? storage, ElementId analysisViewId, out bool storageCreated)
    {
        var created = false;
        var stored = false;
        void Write()
        {
            var target = storage ?? FindVisualDataStorage(doc);
            if (target is null)
            {
                target = GetOrCreateVisualDataStorage(doc);
                created = true;
            }
            stored = StoreAnalysisViewId(target, analysisViewId.GetRevitIdValue());
        }

        if (doc.IsModifiable) Write();
        else RevitTransaction.Run(doc, "Remember Visual analysis view", Write, null, false);
        storageCreated = created;
        return stored;
    }
}
