using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainData.Arrangement.Strategies
{
	/// <summary>
	/// Fills the rectangle from Pt1, Pt2 and Pt3 at fixed row and column spacing. It can then shift
	/// the whole grid to line up with a ceiling grid.
	/// </summary>
	public class RectangularBySpacing : IArrangementStrategy
	{
		public string Name { get; init; } = "By Spacing";

		public string Warning { get; private set; }

		public ArrangementInstance[] GetInstances(HydratedSettings settings, DrawingEntity.BoundingBox sourceBounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			Warning = null;
			if (!SettingsValid(settings) || !sourceBounds.IsValid)
			{
				Warning = "Invalid settings";
				return Array.Empty<ArrangementInstance>();
			}
			Settings settings2 = settings.Settings;
			DrawingEntity.XYZ width = settings2.Pt1 - settings2.Pt2;
			DrawingEntity.XYZ length = settings2.Pt3 - settings2.Pt2;

			DrawingEntity.XYZ origin = settings2.Pt2;
			DrawingEntity.XYZ u = length;
			DrawingEntity.XYZ v = width;

			DrawingEntity.XYZ[] locations = GetLocations(origin, u, v, settings2.SpacingRow ?? 0.0, settings2.SpacingColumn ?? 0.0, settings2.MountingHeight, settings2.Positioning, sourceBounds, sourceOrientation, settings2.OutsideSpacingX, settings2.OutsideSpacingY);
			// Only Auto shifts the grid here. AutoCentered and the fixed grid sizes leave the
			// locations as they are.
			if (settings2.CeilingGrid == CeilingGridKind.Auto)
			{
				locations = ShiftForCeiling(locations, settings2.GridIntersection, settings2.GridX, settings2.GridY, sourceBounds, sourceOrientation);
			}
			double orientation = settings2.Orientation ?? 0.0;
			double tilt = settings2.Tilt ?? 0.0;
			double roll = settings2.Roll ?? 0.0;
			Guid productId = settings2.ProductDefinitionId ?? Guid.Empty;
			return locations.Select((DrawingEntity.XYZ loc) => new ArrangementInstance(loc, orientation, tilt, roll, productId)).ToArray();
		}

		private static DrawingEntity.XYZ[] GetLocations(DrawingEntity.XYZ origin, DrawingEntity.XYZ widthVector, DrawingEntity.XYZ lengthVector, double rowSpacing, double columnSpacing, double mountingHeight, PositionKind position, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation, double? outsideSpacingX, double? outsideSpacingY)
		{
			if (!bounds.IsValid)
			{
				bounds.Add(new DrawingEntity.XYZ());
			}
			List<DrawingEntity.XYZ> list = new List<DrawingEntity.XYZ>();
			double magnitude = widthVector.Magnitude;
			DrawingEntity.XYZ u = DrawingEntity.XYZ.Normalize(widthVector);
			double magnitude2 = lengthVector.Magnitude;
			DrawingEntity.XYZ v = DrawingEntity.XYZ.Normalize(lengthVector);
			origin = (DrawingEntity.XYZ.CrossProduct(u, v) * mountingHeight) + origin;
			double num = 0.0;
			double num2 = 0.0;
			double num3 = 0.0;
			double num4 = 0.0;
			// The loop limits are the side minus half the source size. Setting outside spacing
			// replaces them.
			double num5 = magnitude - bounds.Length / 2.0;
			double num6 = magnitude2 - bounds.Width / 2.0;
			if (position == PositionKind.Centered)
			{
				int num7 = 1;
				if (columnSpacing > 0.0)
				{
					// The count is rounded from the usable side over the spacing, with a minimum
					// of one. The grid is then centred. For example, a side of 10 with a source
					// length of 2 and spacing 3 gives round(9 / 3) = 3, so the first offset is (10
					// - 6) / 2 = 2.
					num7 = Math.Max(1, (int)Math.Round((magnitude - bounds.Length / 2.0) / columnSpacing));
				}
				int num8 = 1;
				if (rowSpacing > 0.0)
				{
					num8 = Math.Max(1, (int)Math.Round((magnitude2 - bounds.Width / 2.0) / rowSpacing));
				}
				double num9 = (double)(num7 - 1) * columnSpacing;
				double num10 = (double)(num8 - 1) * rowSpacing;
				num = (magnitude - num9) / 2.0;
				num2 = (magnitude2 - num10) / 2.0;
			}
			else if (position == PositionKind.Inset)
			{
				DrawingEntity.XYZ p = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ p2 = DomainData.GeometryMath.ThreeD.Project(p, widthVector);
				DrawingEntity.XYZ p3 = DomainData.GeometryMath.ThreeD.Project(p, lengthVector);

				num = p2.Magnitude / 2.0;
				num2 = p3.Magnitude / 2.0;
			}
			// Outside spacing applies only when both X and Y are set, and it overrides any offsets
			// set by the positioning above. The limit goes slightly past the side, by 1E-06, so an
			// item that lands exactly on the far margin is still placed.
			if (outsideSpacingX.HasValue && outsideSpacingY.HasValue)
			{
				DrawingEntity.XYZ p = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ p2 = DomainData.GeometryMath.ThreeD.Project(p, widthVector);
				DrawingEntity.XYZ p3 = DomainData.GeometryMath.ThreeD.Project(p, lengthVector);
				num = (double)outsideSpacingX.Value + p2.Magnitude / 2.0;
				num2 = (double)outsideSpacingY.Value + p3.Magnitude / 2.0;
				num3 = (double)outsideSpacingX.Value + p2.Magnitude / 2.0;
				num4 = (double)outsideSpacingY.Value + p3.Magnitude / 2.0;
				num5 = magnitude + 1E-06;
				num6 = magnitude2 + 1E-06;
			}
			// A spacing of zero or less falls back to half the side. Without this the loops below
			// would never move forward.
			if (rowSpacing <= 0.0)
			{
				rowSpacing = magnitude2 / 2.0;
			}
			if (columnSpacing <= 0.0)
			{
				columnSpacing = magnitude / 2.0;
			}
			// The flag makes sure at least one location is produced even when the start is already
			// past the limit.
			bool flag = true;
			for (double num11 = num; num11 < num5 - num3 || flag; num11 += columnSpacing)
			{
				for (double num12 = num2; num12 < num6 - num4 || flag; num12 += rowSpacing)
				{
					flag = false;
					list.Add(num11 * u + num12 * v + origin);
				}
			}
			return list.ToArray();
		}

		public bool SettingsValid(HydratedSettings settings)
		{
			if (!settings.Settings.SpacingColumn.HasValue || !settings.Settings.SpacingRow.HasValue)
			{
				return false;
			}
			if ((settings.Settings.SpacingRow.HasValue ? new double?(settings.Settings.SpacingRow.HasValue ? settings.Settings.SpacingRow.GetValueOrDefault() : 0.0) : null) > 0.0 && settings.Settings.Width <= 0.0)
			{
				return false;
			}
			if ((settings.Settings.SpacingColumn.HasValue ? new double?(settings.Settings.SpacingColumn.HasValue ? settings.Settings.SpacingColumn.GetValueOrDefault() : 0.0) : null) > 0.0 && settings.Settings.Length <= 0.0)
			{
				return false;
			}
			return true;
		}

		private static DrawingEntity.XYZ FindGridShift(DrawingEntity.XYZ pt, DrawingEntity.XYZ origin, DrawingEntity.XYZ u, DrawingEntity.XYZ v, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			// The snap reference defaults to the centre of the first grid cell. If the source is
			// bigger than a cell, the half-footprint is used as the offset instead.
			DrawingEntity.XYZ p = origin + u * 0.5 + v * 0.5;
			if (bounds.Width > u.Magnitude || bounds.Length > v.Magnitude)
			{
				DrawingEntity.XYZ p2 = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ p3 = DomainData.GeometryMath.ThreeD.Project(p2, u);
				DrawingEntity.XYZ p4 = DomainData.GeometryMath.ThreeD.Project(p2, v);
				p = origin + p3 * 0.5 + p4 * 0.5;
			}
			DrawingEntity.XYZ xYZ = DomainData.GeometryMath.ThreeD.SnapToGrid(pt, p, u, v) - pt;
			// Only the horizontal part of the shift is kept, so the mounting height does not
			// change.
			return new DrawingEntity.XYZ(xYZ.X, xYZ.Y, 0.0);
		}

		/// <summary>
		/// Every location moves by the same shift, worked out from the first location, so the
		/// spacing stays the same. The array is changed in place. If it is empty, or any grid input
		/// is missing, it comes back unchanged.
		/// </summary>
		private static DrawingEntity.XYZ[] ShiftForCeiling(DrawingEntity.XYZ[] locations, DrawingEntity.XYZ? origin, DrawingEntity.XYZ? u, DrawingEntity.XYZ? v, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			if (locations.Length == 0)
			{
				return locations;
			}
			if (!origin.HasValue || !u.HasValue || !v.HasValue)
			{
				return locations;
			}
			DrawingEntity.XYZ p = FindGridShift(locations[0], origin.Value, u.Value, v.Value, bounds, sourceOrientation);
			for (int i = 0; i < locations.Length; i++)
			{
				// locations[i] is reassigned, not mutated through the indexer, so this also works
				// if XYZ is a struct.
				locations[i] += p;
			}
			return locations;
		}
	}
}
