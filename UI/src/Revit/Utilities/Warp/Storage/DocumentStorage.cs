using System.Runtime.CompilerServices;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExtensibleStorage;
using Revit.Utilities.Visual;
using Turbolift.WarpClasses;
using VelreBex.Revit;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// Where the add-in keeps its per-document data: one DataStorage element named "VisualExport"
/// carries the designer document and the analysis view; views carry their own designer document,
/// analysis flag and scene settings. The data storage's id is cached per document until a change
/// touches it (<see cref="VisualDataStorageCacheInvalidationPolicy"/>). Writing needs an open transaction.
/// </summary>
public static partial class DocumentStorage
{
    public const string VisualDataStorageName = "VisualExport";

    // Schema GUIDs identify data saved in documents; they must not change once used.
    private static readonly Guid DataStorageSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEE9");
    private static readonly Guid ViewSceneSettingsSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEEA");
    private const string AnalysisViewIdField = "AnalysisViewId";
    private const string SettingsField = "ViewSceneSettingsJson";

    private static readonly ConditionalWeakTable<Document, StrongBox<long?>> CachedStorageIds = new();

    private static Schema DataStorageSchema() => GetOrBuild(DataStorageSchemaGuid, "VisualDataStorage", b => b.AddSimpleField(AnalysisViewIdField, typeof(long)));

    private static Schema ViewSceneSettingsSchema() => GetOrBuild(ViewSceneSettingsSchemaGuid, "VisualViewSceneSettings", b => b.AddSimpleField(SettingsField, typeof(string)));

    private static Schema GetOrBuild(Guid guid, string name, Action<SchemaBuilder> fields)
    {
        var schema = Schema.Lookup(guid);
        if (schema is not null) return schema;
        var builder = new SchemaBuilder(guid);
        builder.SetSchemaName(name);
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        fields(builder);
        return builder.Finish();
    }

    /// <summary>The document's Visual data storage, or null when it has none.</summary>
    private static DataStorage? FindVisualDataStorage(Document doc)
    {
        var cached = CachedStorageIds.GetOrCreateValue(doc);
        if (cached.Value is { } id && doc.GetElement(new ElementId(id)) is DataStorage hit)
            return hit;
        var storage = new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>()
            .FirstOrDefault(s => s.Name == VisualDataStorageName);
        cached.Value = storage?.Id.Value;
        return storage;
    }

    /// <summary>The document's Visual data storage, made when missing (which needs an open transaction).</summary>
    public static DataStorage GetOrCreateVisualDataStorage(Document doc)
    {
        var storage = FindVisualDataStorage(doc);
        if (storage is not null) return storage;
        storage = DataStorage.Create(doc);
        storage.Name = VisualDataStorageName;
        CachedStorageIds.GetOrCreateValue(doc).Value = storage.Id.Value;
        return storage;
    }

    /// <summary>The designer document kept in the data storage, or null.</summary>
    public static WarpDesignerDocument? RetrieveDesignerDocFromDataStorage(Document doc) =>
        FindVisualDataStorage(doc) is { } storage ? ExtensibleStorage.RetrieveWarpDesignerDocument(storage) : null;

    /// <summary>Removes the designer document and analysis view kept in the data storage; false when there was none.</summary>
    public static bool ClearVisualDataStorage(Document doc)
    {
        if (FindVisualDataStorage(doc) is not { } storage || !doc.IsModifiable) return false;
        var cleared = ExtensibleStorage.ClearWarpDesignerDocument(storage);
        cleared |= storage.DeleteEntity(DataStorageSchema());
        return cleared;
    }

    /// <summary>The analysis view kept in the data storage; -1 when none is kept.</summary>
    public static long RetrieveAnalysisViewId(Document doc)
    {
        if (FindVisualDataStorage(doc) is not { } storage) return -1;
        var entity = storage.GetEntity(DataStorageSchema());
        return entity.IsValid() ? entity.Get<long>(AnalysisViewIdField) : -1;
    }

    public static bool StoreAnalysisViewId(DataStorage dataStorage, long analysisViewId)
    {
        if (dataStorage.Document is not { IsModifiable: true }) return false;
        var schema = DataStorageSchema();
        var entity = dataStorage.GetEntity(schema);
        if (!entity.IsValid()) entity = new Entity(schema);
        entity.Set(AnalysisViewIdField, analysisViewId);
        dataStorage.SetEntity(entity);
        return true;
    }

    private static readonly Guid PhaseSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEEB");
    private const string LightingDesignPhaseField = "LightingDesignPhaseId";
    private const string ExportPhaseField = "ExportPhaseId";

    private static Schema PhaseSchema() => GetOrBuild(PhaseSchemaGuid, "VisualPhaseSettings", b =>
    {
        b.AddSimpleField(LightingDesignPhaseField, typeof(long));
        b.AddSimpleField(ExportPhaseField, typeof(long));
    });

    /// <summary>The phase the lighting design was made in, kept in the data storage; null when none (or not set).</summary>
    public static long? RetrieveLightingDesignPhaseIdFromDataStorage(Document doc) => RetrievePhaseId(doc, LightingDesignPhaseField);

    /// <summary>The phase the project was exported in, kept in the data storage; null when none (or not set).</summary>
    public static long? RetrieveExportPhaseIdFromDataStorage(Document doc) => RetrievePhaseId(doc, ExportPhaseField);

    private static long? RetrievePhaseId(Document doc, string field)
    {
        if (FindVisualDataStorage(doc) is not { } storage) return null;
        var entity = storage.GetEntity(PhaseSchema());
        // An unset id is stored as 0 or below, which names no phase.
        return entity.IsValid() && entity.Get<long>(field) is > 0 and var id ? id : null;
    }

    private static readonly Guid DocumentSceneSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEEC");
    private const string GlobalAnalysisDisplayModeField = "GlobalAnalysisDisplayMode";
    private const string ActiveSceneSelectionField = "ActiveSceneSelectionJson";

    private static Schema DocumentSceneSchema() => GetOrBuild(DocumentSceneSchemaGuid, "VisualDocumentSceneSettings", b =>
    {
        b.AddSimpleField(GlobalAnalysisDisplayModeField, typeof(string));
        b.AddSimpleField(ActiveSceneSelectionField, typeof(string));
    });

    /// <summary>Keeps the document-wide calculation display mode in the data storage (in its own transaction when none is open).</summary>
    public static void PersistGlobalAnalysisDisplayMode(Document doc, string mode) =>
        PersistDocumentSceneField(doc, GlobalAnalysisDisplayModeField, mode ?? string.Empty);

    /// <summary>Keeps the scenes the document's views follow in the data storage (in its own transaction when none is open).</summary>
    public static void PersistActiveSceneSelection(Document doc, IEnumerable<Guid> sceneIds, bool includeRevit) =>
        PersistDocumentSceneField(doc, ActiveSceneSelectionField,
            JsonSerializer.Serialize(new ViewSceneSettings { SceneIds = sceneIds?.ToArray() ?? Array.Empty<Guid>(), IncludeRevit = includeRevit }));

    private static void PersistDocumentSceneField(Document doc, string field, string value)
    {
        void Write()
        {
            var storage = GetOrCreateVisualDataStorage(doc);
            var entity = storage.GetEntity(DocumentSceneSchema());
            if (!entity.IsValid()) entity = new Entity(DocumentSceneSchema());
            entity.Set(field, value);
            storage.SetEntity(entity);
        }
        if (doc.IsModifiable) Write();
        else Revit.RevitTransaction.Run(doc, "Remember Visual Lighting scenes", Write, null, false);
    }

    public static WarpDesignerDocument? RetrieveWarpDesignerDocument(View view) => ExtensibleStorage.RetrieveWarpDesignerDocument(view);

    public static bool ClearWarpDesignerDocument(View view) => ExtensibleStorage.ClearWarpDesignerDocument(view);

    public static bool StoreVisualAnalysisFlag(bool visualAnalysis, View view) => ExtensibleStorage.StoreVisualAnalysisFlag(visualAnalysis, view);

    /// <summary>The scene settings stored on the view, or null when it has none.</summary>
    public static ViewSceneSettings? RetrieveViewSceneSettings(View view)
    {
        var entity = view.GetEntity(ViewSceneSettingsSchema());
        if (!entity.IsValid()) return null;
        var json = entity.Get<string>(SettingsField);
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<ViewSceneSettings>(json);
    }

    public static bool StoreViewSceneSettings(View view, ViewSceneSettings settings)
    {
        if (view.Document is not { IsModifiable: true }) return false;
        var entity = new Entity(ViewSceneSettingsSchema());
        entity.Set(SettingsField, JsonSerializer.Serialize(settings));
        view.SetEntity(entity);
        return true;
    }

    public static void InvalidateVisualDataStorageCache(Document doc) => CachedStorageIds.Remove(doc);

    /// <summary>Forgets the cached data storage when a change may have added, changed or removed it.</summary>
    public static void InvalidateVisualDataStorageCacheIfChanged(DocumentChangedEventArgs e)
    {
        var doc = e.GetDocument();
        var cachedId = CachedStorageIds.TryGetValue(doc, out var box) ? box.Value : null;
        if (VisualDataStorageCacheInvalidationPolicy.ShouldInvalidate(
                cachedId,
                e.GetAddedElementIds().Select(id => id.Value),
                e.GetModifiedElementIds().Select(id => id.Value),
                e.GetDeletedElementIds().Select(id => id.Value)))
            InvalidateVisualDataStorageCache(doc);
    }
}
