using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The host reads of the results' room matching (ProjectViewModel.analysisProjection).</summary>
public sealed partial class ProjectViewModel
{
    private readonly ActiveDocumentSource _revitService = new();

    /// <summary>The host's active document.</summary>
    private sealed class ActiveDocumentSource
    {
        public Document? CurrentDocument => Context.ActiveDocument;
    }

    /// <summary>The Visual® design stored in the document's data storage; null when none is.</summary>
    private static WarpDesignerDocument? LoadStoredDesignerDocument(Document document) =>
        DocumentStorage.RetrieveDesignerDocFromDataStorage(document);

    /// <summary>
    /// The rooms of the active document with their extent (host thread): floor and ceiling from the room's bounding
    /// box bottom and top, plan extent from its corners.
    /// </summary>
    private static IReadOnlyList<ViewComposerRoomItem> QueryRevitRooms()
    {
        var doc = Context.ActiveDocument;
        if (doc == null)
            return Array.Empty<ViewComposerRoomItem>();
        var rooms = new List<ViewComposerRoomItem>();
        foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType())
        {
            var box = room.get_BoundingBox(null);
            rooms.Add(new ViewComposerRoomItem(room.Id.Value, room.Name)
            {
                LevelId = room.LevelId,
                FloorElevFt = box?.Min.Z,
                CeilingElevFt = box?.Max.Z,
                BboxMinX = box?.Min.X,
                BboxMinY = box?.Min.Y,
                BboxMaxX = box?.Max.X,
                BboxMaxY = box?.Max.Y,
            });
        }
        return rooms;
    }

    /// <summary>A grid passes the scene filter when no filter is set or one of its scenes is selected (case ignored).</summary>
    private static bool MatchesSceneFilter(IReadOnlyList<string> scenes, IReadOnlyList<string> selectedScenes, bool hasSceneFilter) =>
        !hasSceneFilter || scenes.Any(scene => selectedScenes.Contains(scene, StringComparer.OrdinalIgnoreCase));

    /// <summary>When the room/scene selection of the results was saved; nothing saves it (null).</summary>
    private static class RoomSceneSelectionStore
    {
        public static DateTime? LoadSavedAtUtc(Document document) => null;
    }
}
