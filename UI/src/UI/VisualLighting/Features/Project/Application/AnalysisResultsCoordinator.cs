using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Revit.Utilities.Visual.ViewComposition;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// The calculation-results tab's list: the result rows and their groups per calculation
    /// session, the order of results (lifecycle), the guided flow's calculation zones inside or
    /// outside the bounds, and the version of the running list build. The static members match
    /// rooms to calculation points and order rows.
    /// </summary>
    public sealed class AnalysisResultsCoordinator : IAnalysisResultsCoordinator
    {
        private readonly object _gate = new();
        private readonly Dictionary<Guid, DocumentStorage.AnalysisResultLifecycleEntry> _lifecycle = new();
        private readonly HashSet<string> _exportedZones = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _lockedZones = new(StringComparer.OrdinalIgnoreCase);
        private IReadOnlyList<AnalysisResultItem> _items = Array.Empty<AnalysisResultItem>();
        private IReadOnlyList<AnalysisResultGroup> _projectGroups = Array.Empty<AnalysisResultGroup>();
        private IReadOnlyList<AnalysisResultGroup> _guidedGroups = Array.Empty<AnalysisResultGroup>();
        private int _resultBuild;

        /// <summary>Scene filtering of result rows.</summary>
        public static class SceneSelectionService
        {
            /// <summary>True when <paramref name="value"/> is one of the selected scene names (case ignored); false for a blank value.</summary>
            public static bool ValueInSelection(string? value, IEnumerable<string>? selection)
            {
                if (string.IsNullOrWhiteSpace(value) || selection == null)
                    return false;
                var term = value.Trim();
                return selection.Any(s => string.Equals(s?.Trim(), term, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The element id values of the rooms that hold at least one included calculation point of
        /// the document's grids (inside the room's plan extent, between its floor and ceiling).
        /// </summary>
        public static HashSet<long> MatchRoomsToCalcPoints(WarpDesignerDocument? designerDoc, IEnumerable<RoomBBox>? rooms)
        {
            var matched = new HashSet<long>();
            if (designerDoc?.CalcGrids == null || rooms == null)
                return matched;

            var candidates = rooms.Where(r => r != null && r.RoomId > 0 && r.IsComplete).ToList();
            if (candidates.Count == 0)
                return matched;

            foreach (var point in designerDoc.CalcGrids
                         .Where(g => g?.CalcPoints != null)
                         .SelectMany(g => g.CalcPoints!)
                         .Where(p => p is { Included: true, Location: not null }))
            {
                var location = point!.Location!;
                foreach (var room in candidates)
                {
                    if (!matched.Contains(room.RoomId) && room.Contains(location.X, location.Y, location.Z))
                        matched.Add(room.RoomId);
                }
                if (matched.Count == candidates.Count)
                    break;
            }
            return matched;
        }

        /// <summary>Rows in list order: by calculation session, then by name (case ignored).</summary>
        public static IReadOnlyList<AnalysisResultItem> SortResultItems(IEnumerable<AnalysisResultItem>? items) =>
            (items ?? Enumerable.Empty<AnalysisResultItem>())
                .Where(i => i != null)
                .OrderBy(i => i.SessionOrder)
                .ThenBy(i => i.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public int GuidedCalcZoneExportedCount
        {
            get { lock (_gate) return _exportedZones.Count; }
        }

        public int GuidedCalcZoneLockedCount
        {
            get { lock (_gate) return _lockedZones.Count; }
        }

        public bool IsGuidedCalcZoneLocked(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            lock (_gate) return _lockedZones.Contains(name.Trim());
        }

        /// <summary>
        /// A labelled grid whose vertices all lie within the bounds' plan extent is exported; any
        /// other labelled grid is locked (out of bounds). Returns whether either set changed.
        /// </summary>
        public bool RecomputeGuidedCalcZoneBoundsState(IReadOnlyList<WarpCalcGrid> calcGrids, BoundingBoxXYZ bounds)
        {
            var exported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var grid in calcGrids ?? Array.Empty<WarpCalcGrid>())
            {
                var name = grid?.Label?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;
                if (bounds != null && IsInside(grid!, bounds))
                    exported.Add(name);
                else
                    locked.Add(name);
            }

            lock (_gate)
            {
                bool changed = !_exportedZones.SetEquals(exported) || !_lockedZones.SetEquals(locked);
                _exportedZones.Clear();
                _exportedZones.UnionWith(exported);
                _lockedZones.Clear();
                _lockedZones.UnionWith(locked);
                return changed;
            }
        }

        public void ResetGuidedCalcZoneBoundsState()
        {
            lock (_gate)
            {
                _exportedZones.Clear();
                _lockedZones.Clear();
            }
        }

        public void SetAnalysisResultLifecycle(IReadOnlyList<DocumentStorage.AnalysisResultLifecycleEntry> lifecycleEntries)
        {
            lock (_gate)
            {
                _lifecycle.Clear();
                foreach (var entry in lifecycleEntries ?? Array.Empty<DocumentStorage.AnalysisResultLifecycleEntry>())
                {
                    if (entry != null && !_lifecycle.ContainsKey(entry.CalcGridGuid))
                        _lifecycle.Add(entry.CalcGridGuid, entry);
                }
            }
        }

        public void ClearAnalysisResultLifecycle()
        {
            lock (_gate) _lifecycle.Clear();
        }

        public DocumentStorage.AnalysisResultLifecycleEntry GetLifecycleOrLegacy(Guid calcGridGuid, int fallbackOrder)
        {
            lock (_gate)
            {
                return _lifecycle.TryGetValue(calcGridGuid, out var entry)
                    ? entry
                    : new DocumentStorage.AnalysisResultLifecycleEntry(calcGridGuid, fallbackOrder);
            }
        }

        /// <summary>
        /// The view-composer selection for a results drop-down entry: every level at full range
        /// for "show all", the level at full range for a level, the room on its level for a room,
        /// nothing otherwise; the override elevations go on every entry.
        /// </summary>
        public List<ViewComposerSelection> BuildAnalysisSelectionEntries(
            AnalysisComboItem item,
            IReadOnlyList<ComposerLevelNode> levels,
            double? overrideCeilingZ,
            double? overrideFloorZ)
        {
            var entries = new List<ViewComposerSelection>();
            if (item == null)
                return entries;

            switch (item.Kind)
            {
                case AnalysisComboItemKind.ShowAll:
                    foreach (var level in levels ?? Array.Empty<ComposerLevelNode>())
                    {
                        if (level?.LevelId != null)
                            entries.Add(FullLevel(level.LevelId, overrideCeilingZ, overrideFloorZ));
                    }
                    break;
                case AnalysisComboItemKind.Level when item.LevelNode?.LevelId != null:
                    entries.Add(FullLevel(item.LevelNode.LevelId, overrideCeilingZ, overrideFloorZ));
                    break;
                case AnalysisComboItemKind.Room when item.Room?.RoomId != null && item.Room.LevelId != null:
                    entries.Add(new ViewComposerSelection
                    {
                        LevelId = item.Room.LevelId,
                        UseFullLevelRange = false,
                        RoomIds = new List<ElementId> { item.Room.RoomId },
                        OverrideCeilingZ = overrideCeilingZ,
                        OverrideFloorZ = overrideFloorZ
                    });
                    break;
            }
            return entries;
        }

        public IReadOnlyList<AnalysisResultItem> AnalysisResultItems
        {
            get { lock (_gate) return _items; }
        }

        public IReadOnlyList<AnalysisResultGroup> ProjectAnalysisResultGroups
        {
            get { lock (_gate) return _projectGroups; }
        }

        public IReadOnlyList<AnalysisResultGroup> GuidedAnalysisResultGroups
        {
            get { lock (_gate) return _guidedGroups; }
        }

        /// <summary>Replaces the rows; false when the new list holds the same rows in the same order.</summary>
        public bool SetAnalysisResultItems(IReadOnlyList<AnalysisResultItem> items)
        {
            var next = items ?? Array.Empty<AnalysisResultItem>();
            lock (_gate)
            {
                if (_items.Count == next.Count && _items.SequenceEqual(next))
                    return false;
                _items = next;
                return true;
            }
        }

        /// <summary>The rows of the project list: without the out-of-bounds rows unless they are to be shown.</summary>
        public IReadOnlyList<AnalysisResultItem> GetProjectAnalysisResultItems(bool showOutOfBoundsResults)
        {
            var items = AnalysisResultItems;
            return showOutOfBoundsResults ? items : items.Where(i => !i.IsLockedOutOfBounds).ToList();
        }

        /// <summary>
        /// Groups the rows per calculation session, newest session first (sessions without a date
        /// last): the project groups from the project list, the guided groups from the rows with results.
        /// </summary>
        public void RebuildAnalysisResultGroups(bool showOutOfBoundsResults)
        {
            var project = BuildGroups(GetProjectAnalysisResultItems(showOutOfBoundsResults));
            var guided = BuildGroups(AnalysisResultItems.Where(i => i.HasResults));
            lock (_gate)
            {
                _projectGroups = project;
                _guidedGroups = guided;
            }
        }

        public void ResetAnalysisResultItems()
        {
            lock (_gate)
            {
                _items = Array.Empty<AnalysisResultItem>();
                _projectGroups = Array.Empty<AnalysisResultGroup>();
                _guidedGroups = Array.Empty<AnalysisResultGroup>();
            }
        }

        public int BeginResultBuild() => Interlocked.Increment(ref _resultBuild);

        public bool IsCurrentResultBuild(int version) => version == Volatile.Read(ref _resultBuild);

        private static ViewComposerSelection FullLevel(ElementId levelId, double? overrideCeilingZ, double? overrideFloorZ) => new()
        {
            LevelId = levelId,
            UseFullLevelRange = true,
            OverrideCeilingZ = overrideCeilingZ,
            OverrideFloorZ = overrideFloorZ
        };

        private static bool IsInside(WarpCalcGrid grid, BoundingBoxXYZ bounds)
        {
            var vertices = grid.Verts;
            if (vertices == null || vertices.Length == 0)
                return false;
            double minX = Math.Min(bounds.Min.X, bounds.Max.X), maxX = Math.Max(bounds.Min.X, bounds.Max.X);
            double minY = Math.Min(bounds.Min.Y, bounds.Max.Y), maxY = Math.Max(bounds.Min.Y, bounds.Max.Y);
            return vertices.All(v => v != null && v.X >= minX && v.X <= maxX && v.Y >= minY && v.Y <= maxY);
        }

        private static IReadOnlyList<AnalysisResultGroup> BuildGroups(IEnumerable<AnalysisResultItem> items)
        {
            var groups = items
                .GroupBy(i => i.SessionKey)
                .Select(g => (Items: g.ToList(), AppliedAt: g.Max(i => i.SessionAppliedAtUtc), Order: g.Min(i => i.SessionOrder)))
                .OrderByDescending(g => g.AppliedAt.HasValue)
                .ThenByDescending(g => g.AppliedAt)
                .ThenBy(g => g.Order)
                .ToList();

            var result = new List<AnalysisResultGroup>(groups.Count);
            for (int i = 0; i < groups.Count; i++)
            {
                result.Add(new AnalysisResultGroup
                {
                    SessionKey = groups[i].Items[0].SessionKey,
                    HeaderText = AnalysisResultItem.FormatSessionLabel(groups[i].AppliedAt),
                    Items = groups[i].Items,
                    ShowSeparator = i > 0,
                    ShowHeader = groups.Count > 1
                });
            }
            return result;
        }
    }
}
