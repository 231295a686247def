using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Revit.Utilities.Warp.Storage;

/// <summary>
/// What a working view carries of the Project tab: its design-area selection with its analysis and
/// floor/ceiling choices, and the section box it had before the add-in changed it. Kept as JSON on
/// the view; writing needs an open transaction.
/// </summary>
public static partial class DocumentStorage
{
    private static readonly Guid WorkingViewSceneSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEED");
    private static readonly Guid OriginalSectionBoxSchemaGuid = new("7DBFD85D-AC09-4134-A566-D864737CDEEE");
    private const string JsonField = "Json";

    /// <summary>
    /// A working view's scene state: the view it was made from, the selected rooms and levels and
    /// how they were chosen, the analysis shown, its section box, and the floor and ceiling choices.
    /// </summary>
    public sealed record WorkingViewSceneState(
        long SourceViewId,
        IReadOnlyList<long> RoomIds,
        IReadOnlyList<long> LevelIds,
        string SelectionKind,
        string AnalysisResultKey,
        string AnalysisDisplayMode,
        BoundingBoxXYZ SectionBox,
        bool SectionBoxActive,
        bool FloorChoiceIsAuto,
        double? FloorChoiceValue,
        bool CeilingChoiceIsAuto,
        double? CeilingChoiceValue);

    private sealed record StoredSceneState(long SourceViewId, long[] RoomIds, long[] LevelIds, string SelectionKind, string AnalysisResultKey,
        string AnalysisDisplayMode, bool FloorChoiceIsAuto, double? FloorChoiceValue, bool CeilingChoiceIsAuto, double? CeilingChoiceValue);

    private sealed record StoredSectionBox(double[] Min, double[] Max, double[] Origin, double[] BasisX, double[] BasisY, double[] BasisZ, bool WasActive);

    /// <summary>Stores the scene state on the view (without a section box); false outside a transaction.</summary>
    public static bool StoreWorkingViewSceneStateOnView(View view, long sourceViewId, IReadOnlyList<long> roomIds, IReadOnlyList<long> levelIds,
        string selectionKind, string analysisResultKey, string analysisDisplayMode,
        bool floorChoiceIsAuto, double? floorChoiceValue, bool ceilingChoiceIsAuto, double? ceilingChoiceValue) =>
        StoreJson(view, WorkingViewSceneSchemaGuid, "VisualWorkingViewSceneState", new StoredSceneState(sourceViewId,
            roomIds?.ToArray() ?? Array.Empty<long>(), levelIds?.ToArray() ?? Array.Empty<long>(), selectionKind ?? string.Empty,
            analysisResultKey, analysisDisplayMode, floorChoiceIsAuto, floorChoiceValue, ceilingChoiceIsAuto, ceilingChoiceValue));

    /// <summary>The scene state stored on a working view, or null (the section box is not kept).</summary>
    public static WorkingViewSceneState? RetrieveWorkingViewSceneState(View view) =>
        RetrieveJson<StoredSceneState>(view, WorkingViewSceneSchemaGuid) is { } s
            ? new WorkingViewSceneState(s.SourceViewId, s.RoomIds, s.LevelIds, s.SelectionKind, s.AnalysisResultKey, s.AnalysisDisplayMode,
                null, false, s.FloorChoiceIsAuto, s.FloorChoiceValue, s.CeilingChoiceIsAuto, s.CeilingChoiceValue)
            : null;

    /// <summary>The section box the view had first (and whether it was on), or null when none was stored.</summary>
    public static (BoundingBoxXYZ Bounds, bool WasActive)? RetrieveOriginalSectionBoxFromView(View view)
    {
        if (RetrieveJson<StoredSectionBox>(view, OriginalSectionBoxSchemaGuid) is not { } stored) return null;
        static XYZ Point(double[] v) => new(v[0], v[1], v[2]);
        var transform = Transform.Identity;
        transform.Origin = Point(stored.Origin);
        transform.BasisX = Point(stored.BasisX);
        transform.BasisY = Point(stored.BasisY);
        transform.BasisZ = Point(stored.BasisZ);
        return (new BoundingBoxXYZ { Min = Point(stored.Min), Max = Point(stored.Max), Transform = transform }, stored.WasActive);
    }

    /// <summary>Stores the view's first section box; false outside a transaction.</summary>
    public static bool StoreOriginalSectionBoxOnView(View view, BoundingBoxXYZ bounds, bool wasActive)
    {
        static double[] Values(XYZ p) => new[] { p.X, p.Y, p.Z };
        var transform = bounds.Transform ?? Transform.Identity;
        return StoreJson(view, OriginalSectionBoxSchemaGuid, "VisualOriginalSectionBox", new StoredSectionBox(
            Values(bounds.Min), Values(bounds.Max), Values(transform.Origin), Values(transform.BasisX), Values(transform.BasisY),
            Values(transform.BasisZ), wasActive));
    }

    private static bool StoreJson<T>(Element element, Guid schemaGuid, string schemaName, T value)
    {
        if (element.Document is not { IsModifiable: true }) return false;
        var schema = GetOrBuild(schemaGuid, schemaName, b => b.AddSimpleField(JsonField, typeof(string)));
        var entity = new Entity(schema);
        entity.Set(JsonField, JsonSerializer.Serialize(value));
        element.SetEntity(entity);
        return true;
    }

    private static T? RetrieveJson<T>(Element element, Guid schemaGuid) where T : class
    {
        var schema = Schema.Lookup(schemaGuid);
        if (schema is null) return null;
        var entity = element.GetEntity(schema);
        var json = entity.IsValid() ? entity.Get<string>(JsonField) : null;
        return string.IsNullOrEmpty(json) ? null : JsonSerializer.Deserialize<T>(json);
    }
}
