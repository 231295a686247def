using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.Application
{
    /// <summary>
    /// Builds the floor and ceiling drop-downs of the bounds footer. Each list starts with "Auto"
    /// (the elevation found from the slabs), then the entry that stands for the rooms' own
    /// surface ("Ceiling" / "Floor"), a separator, and the elevations (feet) to pick from:
    /// ceilings highest first, floors lowest first. The elevation the view's section box shows
    /// now (the live Z) is marked: the option at it, or a new one added for it.
    /// </summary>
    public static class ProjectElevationOptionsBuilder
    {
        public const string AutoLabel = "Auto";
        public const string CeilingLabel = "Ceiling";
        public const string FloorLabel = "Floor";

        /// <summary>Elevations closer than this (feet) are one option; also the live-Z match tolerance.</summary>
        public const double Tolerance = 0.1;

        /// <summary>The two lists and the options matching the live section box (null when there is no live Z).</summary>
        public sealed record Result(
            IReadOnlyList<CeilingElevOption> CeilingOptions,
            IReadOnlyList<CeilingElevOption> FloorOptions,
            CeilingElevOption? LiveSyncedCeilingItem,
            CeilingElevOption? LiveSyncedFloorItem);

        /// <summary>
        /// No room selected: the elevations are the view's slab elevations, the level elevations and
        /// the view's original box (its top for the ceiling, its bottom for the floor).
        /// </summary>
        public static Result BuildNoSelection(
            IReadOnlyList<double>? viewFloorElevs,
            IReadOnlyList<double>? viewCeilingElevs,
            IReadOnlyList<double>? levelElevations,
            double? originalMinZ,
            double? originalMaxZ,
            double? liveFloorZ,
            double? liveCeilingZ)
        {
            var levels = levelElevations ?? Array.Empty<double>();
            var ceilings = Combine(viewCeilingElevs, levels, originalMaxZ);
            var floors = Combine(viewFloorElevs, levels, originalMinZ);
            return Build(ceilings, floors, includeRoomSurfaces: false, liveFloorZ, liveCeilingZ);
        }

        /// <summary>
        /// Rooms selected: the elevations are the rooms' own floors and ceilings and the slab
        /// candidates found around them. The "Ceiling"/"Floor" entries (the rooms' own surfaces)
        /// are offered only when rooms alone are selected, not whole levels.
        /// </summary>
        public static Result BuildForSelectedRooms(
            IReadOnlyList<ComposerRoomNode> rooms,
            bool levelsSelected,
            double? liveFloorZ,
            double? liveCeilingZ)
        {
            var list = rooms ?? Array.Empty<ComposerRoomNode>();
            var ceilings = Combine(
                list.SelectMany(r => r.CeilingCandidateElevs ?? Array.Empty<double>()).ToList(),
                list.Where(r => r.CeilingElevFt.HasValue).Select(r => r.CeilingElevFt!.Value).ToList(),
                null);
            var floors = Combine(
                list.SelectMany(r => r.FloorCandidateElevs ?? Array.Empty<double>()).ToList(),
                list.Where(r => r.FloorElevFt.HasValue).Select(r => r.FloorElevFt!.Value).ToList(),
                null);
            return Build(ceilings, floors, includeRoomSurfaces: !levelsSelected, liveFloorZ, liveCeilingZ);
        }

        /// <summary>The label an elevation option shows, e.g. "10.5 ft".</summary>
        public static string FormatElevation(double feet) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.##} ft", feet);

        private static Result Build(
            IReadOnlyList<double> ceilings,
            IReadOnlyList<double> floors,
            bool includeRoomSurfaces,
            double? liveFloorZ,
            double? liveCeilingZ)
        {
            var ceilingOptions = Head(CeilingLabel, includeRoomSurfaces);
            ceilingOptions.AddRange(ceilings.OrderByDescending(z => z).Select(z => new CeilingElevOption(FormatElevation(z), z)));
            var liveCeiling = MarkLive(ceilingOptions, liveCeilingZ, descending: true);

            var floorOptions = Head(FloorLabel, includeRoomSurfaces);
            floorOptions.AddRange(floors.OrderBy(z => z).Select(z => new CeilingElevOption(FormatElevation(z), z)));
            var liveFloor = MarkLive(floorOptions, liveFloorZ, descending: false);

            return new Result(ceilingOptions, floorOptions, liveCeiling, liveFloor);
        }

        private static List<CeilingElevOption> Head(string surfaceLabel, bool includeRoomSurface)
        {
            var head = new List<CeilingElevOption> { new(AutoLabel, null, IsHeader: false, IsAuto: true) };
            if (includeRoomSurface)
                head.Add(new CeilingElevOption(surfaceLabel, null, IsHeader: true));
            head.Add(new CeilingElevOption(string.Empty, null) { IsSeparator = true });
            return head;
        }

        /// <summary>The option within the tolerance of the live Z, else a new option for it put in order; null without a live Z.</summary>
        private static CeilingElevOption? MarkLive(List<CeilingElevOption> options, double? liveZ, bool descending)
        {
            if (!liveZ.HasValue || double.IsNaN(liveZ.Value))
                return null;
            double z = liveZ.Value;
            var existing = options.FirstOrDefault(o => !o.IsSeparator && !o.IsAuto && !o.IsHeader
                && o.Value.HasValue && Math.Abs(o.Value.Value - z) < Tolerance);
            if (existing != null)
                return existing;

            var live = new CeilingElevOption(FormatElevation(z), z);
            int firstValue = options.FindIndex(o => o.Value.HasValue);
            int index = firstValue < 0 ? options.Count : firstValue;
            while (index < options.Count && (descending ? options[index].Value > z : options[index].Value < z))
                index++;
            options.Insert(index, live);
            return live;
        }

        private static IReadOnlyList<double> Combine(IReadOnlyList<double>? first, IReadOnlyList<double>? second, double? extra)
        {
            var all = new List<double>();
            if (first != null) all.AddRange(first);
            if (second != null) all.AddRange(second);
            if (extra.HasValue) all.Add(extra.Value);

            var distinct = new List<double>();
            foreach (var z in all.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v))
            {
                if (distinct.Count == 0 || Math.Abs(distinct[^1] - z) >= Tolerance)
                    distinct.Add(z);
            }
            return distinct;
        }
    }
}
