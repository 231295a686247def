using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace UI.VisualLighting.Features.Import.ViewModels;

/// <summary>
/// The import panel's level/room tree as the project page's reset reads it (ProjectViewModel.Reset). The import of
/// this add-in brings a Visual® design, not levels or rooms, so the tree is empty and no scene item carries a
/// level/room batch; the forgotten selection the page commits is kept here.
/// </summary>
public sealed partial class ImportViewModel
{
    private readonly List<ImportLevelNode> _projectLevels = new();
    private readonly List<ImportSceneItem> _importSceneItems = new();

    /// <summary>The project's levels in the import tree.</summary>
    public IReadOnlyList<ImportLevelNode> AllProjectLevels => _projectLevels;

    /// <summary>The levels the tree shows, with their rooms.</summary>
    public IReadOnlyList<ImportLevelNode> GetLevels() => _projectLevels;

    /// <summary>The "General" (outside any room) entry is selected.</summary>
    public bool IsGeneralSelected { get; private set; }

    /// <summary>The point-cloud entry is selected.</summary>
    public bool IsPointCloudsSelected { get; private set; }

    /// <summary>The import's scene items.</summary>
    public IReadOnlyList<ImportSceneItem> GetSceneItems() => _importSceneItems;

    /// <summary>The forgotten level/room selection the tree restores after a reload.</summary>
    public (IReadOnlyList<ElementId> LevelIds, IReadOnlyList<(ElementId LevelId, string RoomKey)> RoomKeys) ForgottenLevelsRoomsSelection { get; private set; }
        = (Array.Empty<ElementId>(), Array.Empty<(ElementId, string)>());

    /// <summary>Keeps the selection a reset leaves: the General / point-cloud entries and the levels and rooms.</summary>
    public void CommitLevelsRoomsForgottenSelectionState(bool generalIncluded, bool pointCloudsIncluded,
        IReadOnlyList<ElementId> levelIds, IReadOnlyList<(ElementId LevelId, string RoomKey)> roomKeys)
    {
        IsGeneralSelected = generalIncluded;
        IsPointCloudsSelected = pointCloudsIncluded;
        ForgottenLevelsRoomsSelection = (levelIds, roomKeys);
    }
}

/// <summary>A level of the import tree (element id value) and its rooms.</summary>
public sealed class ImportLevelNode
{
    public long ElementId { get; init; }

    public bool IsSelected { get; set; }

    public List<ImportRoomNode> Rooms { get; } = new();
}

/// <summary>A room of the import tree: its id, button text and location label.</summary>
public sealed class ImportRoomNode
{
    public bool IsSelected { get; set; }

    public string? roomId { get; init; }

    public string? ButtonName { get; init; }

    public string? locationLabel { get; init; }
}

/// <summary>A scene item of the import and the data it imports.</summary>
public sealed class ImportSceneItem
{
    public object? ImportData { get; init; }
}

/// <summary>What a scene item imports: its source, and for levels/rooms the rooms per level.</summary>
public sealed class ImportBatchData
{
    public ImportSceneType SourceType { get; init; }

    public List<ImportRoomsPerLevel> RoomsPerLevel { get; } = new();
}

/// <summary>The rooms of one level in an import batch.</summary>
public sealed class ImportRoomsPerLevel
{
    public long LevelId { get; init; }

    public List<ImportRoomNode> Rooms { get; } = new();
}

/// <summary>Where an import batch comes from.</summary>
public enum ImportSceneType
{
    LevelsRooms,
}
