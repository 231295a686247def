/*
 * Places fixture instances at fixed row and column spacings across the parallelogram spanned from
 * Pt2 toward Pt3 and Pt1, fitting as many as the sides allow. GetInstances validates the input and
 * calls GetLocations for the positions. It can then move the whole set onto a ceiling grid through
 * ShiftForCeiling and FindGridShift, and gives every instance the same orientation, tilt, roll and
 * product id. GetLocations sets each axis's start, end margin and limit from the positioning mode
 * and outside spacings, then steps until the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainData.Arrangement.Strategies
{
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
			Settings s = settings.Settings;
			DrawingEntity.XYZ width = s.Pt1 - s.Pt2;
			DrawingEntity.XYZ length = s.Pt3 - s.Pt2;

			DrawingEntity.XYZ origin = s.Pt2;
			DrawingEntity.XYZ u = length;
			DrawingEntity.XYZ v = width;

			DrawingEntity.XYZ[] locations = GetLocations(origin, u, v, s.SpacingRow ?? 0.0, s.SpacingColumn ?? 0.0, s.MountingHeight, s.Positioning, sourceBounds, sourceOrientation, s.OutsideSpacingX, s.OutsideSpacingY);
			// Snapping runs after the grid is built and only in Auto mode.
			if (s.CeilingGrid == CeilingGridKind.Auto)
			{
				locations = ShiftForCeiling(locations, s.GridIntersection, s.GridX, s.GridY, sourceBounds, sourceOrientation);
			}
			double orientation = s.Orientation ?? 0.0;
			double tilt = s.Tilt ?? 0.0;
			double roll = s.Roll ?? 0.0;
			Guid productId = s.ProductDefinitionId ?? Guid.Empty;
			return locations.Select((DrawingEntity.XYZ loc) => new ArrangementInstance(loc, orientation, tilt, roll, productId)).ToArray();
		}

		private static DrawingEntity.XYZ[] GetLocations(DrawingEntity.XYZ origin, DrawingEntity.XYZ widthVector, DrawingEntity.XYZ lengthVector, double rowSpacing, double columnSpacing, double mountingHeight, PositionKind position, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation, double? outsideSpacingX, double? outsideSpacingY)
		{
			if (!bounds.IsValid)
			{
				bounds.Add(new DrawingEntity.XYZ());
			}
			List<DrawingEntity.XYZ> list = new List<DrawingEntity.XYZ>();
			double widthMagnitude = widthVector.Magnitude;
			DrawingEntity.XYZ u = DrawingEntity.XYZ.Normalize(widthVector);
			double lengthMagnitude = lengthVector.Magnitude;
			DrawingEntity.XYZ v = DrawingEntity.XYZ.Normalize(lengthVector);
			origin = (DrawingEntity.XYZ.CrossProduct(u, v) * mountingHeight) + origin;
			double columnStart = 0.0;
			double rowStart = 0.0;
			double columnEndMargin = 0.0;
			double rowEndMargin = 0.0;
			// Default limits trim the column axis by half of bounds.Length and the row axis by
			// half of bounds.Width.
			double columnLimit = widthMagnitude - bounds.Length / 2.0;
			double rowLimit = lengthMagnitude - bounds.Width / 2.0;
			if (position == PositionKind.Centered)
			{
				int columnCount = 1;
				if (columnSpacing > 0.0)
				{
					// Counts the spacings that fit, using Math.Round, which rounds midpoints to
					// even, then centres that run: width 10, bounds.Length 1, spacing 3 gives 3
					// columns, start 2, offsets 2, 5, 8. The loop below stops on the limit, not on
					// this count.
					columnCount = Math.Max(1, (int)Math.Round((widthMagnitude - bounds.Length / 2.0) / columnSpacing));
				}
				int rowCount = 1;
				if (rowSpacing > 0.0)
				{
					rowCount = Math.Max(1, (int)Math.Round((lengthMagnitude - bounds.Width / 2.0) / rowSpacing));
				}
				double columnsSpan = (columnCount - 1) * columnSpacing;
				double rowsSpan = (rowCount - 1) * rowSpacing;
				columnStart = (widthMagnitude - columnsSpan) / 2.0;
				rowStart = (lengthMagnitude - rowsSpan) / 2.0;
			}
			else if (position == PositionKind.Inset)
			{
				DrawingEntity.XYZ footprint = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ footprintAlongWidth = DomainData.GeometryMath.ThreeD.Project(footprint, widthVector);
				DrawingEntity.XYZ footprintAlongLength = DomainData.GeometryMath.ThreeD.Project(footprint, lengthVector);

				// Inset starts at half the footprint projected on each edge, so the first fixture
				// touches the side; only the default limit bounds the far end.
				columnStart = footprintAlongWidth.Magnitude / 2.0;
				rowStart = footprintAlongLength.Magnitude / 2.0;
			}
			// When both outside spacings are set they override the starts above and leave the same
			// margin at the far end: width 10, outside 1, footprint 2 gives start 2 and offsets up
			// to 8. The 1E-06 keeps a point lying exactly on the margin.
			if (outsideSpacingX.HasValue && outsideSpacingY.HasValue)
			{
				DrawingEntity.XYZ footprint = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ footprintAlongWidth = DomainData.GeometryMath.ThreeD.Project(footprint, widthVector);
				DrawingEntity.XYZ footprintAlongLength = DomainData.GeometryMath.ThreeD.Project(footprint, lengthVector);
				columnStart = outsideSpacingX.Value + footprintAlongWidth.Magnitude / 2.0;
				rowStart = outsideSpacingY.Value + footprintAlongLength.Magnitude / 2.0;
				columnEndMargin = outsideSpacingX.Value + footprintAlongWidth.Magnitude / 2.0;
				rowEndMargin = outsideSpacingY.Value + footprintAlongLength.Magnitude / 2.0;
				columnLimit = widthMagnitude + 1E-06;
				rowLimit = lengthMagnitude + 1E-06;
			}
			// Unset or zero spacing becomes half the side so each loop advances; a zero step would
			// never leave the loop.
			if (rowSpacing <= 0.0)
			{
				rowSpacing = lengthMagnitude / 2.0;
			}
			if (columnSpacing <= 0.0)
			{
				columnSpacing = widthMagnitude / 2.0;
			}
			// Forces at least one point, at both start offsets, even when a start already lies
			// past its limit; columns form the outer loop.
			bool first = true;
			for (double columnOffset = columnStart; columnOffset < columnLimit - columnEndMargin || first; columnOffset += columnSpacing)
			{
				for (double rowOffset = rowStart; rowOffset < rowLimit - rowEndMargin || first; rowOffset += rowSpacing)
				{
					first = false;
					list.Add(columnOffset * u + rowOffset * v + origin);
				}
			}
			return list.ToArray();
		}

		public bool SettingsValid(HydratedSettings settings)
		{
			// Both spacings must be set, and a positive spacing also needs a positive Width or
			// Length setting; zero spacings pass and are widened in GetLocations.
			if (!settings.Settings.SpacingColumn.HasValue || !settings.Settings.SpacingRow.HasValue)
			{
				return false;
			}
			if (settings.Settings.SpacingRow > 0.0 && settings.Settings.Width <= 0.0)
			{
				return false;
			}
			if (settings.Settings.SpacingColumn > 0.0 && settings.Settings.Length <= 0.0)
			{
				return false;
			}
			return true;
		}

		private static DrawingEntity.XYZ FindGridShift(DrawingEntity.XYZ pt, DrawingEntity.XYZ origin, DrawingEntity.XYZ u, DrawingEntity.XYZ v, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			DrawingEntity.XYZ reference = origin + u * 0.5 + v * 0.5;
			// The reference is normally the middle of the first grid cell; if the fixture is wider
			// or longer than a cell, it moves to half the fixture's footprint projected on the
			// grid vectors.
			if (bounds.Width > u.Magnitude || bounds.Length > v.Magnitude)
			{
				DrawingEntity.XYZ footprint = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ footprintAlongU = DomainData.GeometryMath.ThreeD.Project(footprint, u);
				DrawingEntity.XYZ footprintAlongV = DomainData.GeometryMath.ThreeD.Project(footprint, v);
				reference = origin + footprintAlongU * 0.5 + footprintAlongV * 0.5;
			}
			DrawingEntity.XYZ shift = DomainData.GeometryMath.ThreeD.SnapToGrid(pt, reference, u, v) - pt;
			// Only X and Y are kept, so snapping never changes the height set by the mounting
			// height.
			return new DrawingEntity.XYZ(shift.X, shift.Y, 0.0);
		}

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
			// The shift is found from the first location alone and added to all of them, keeping
			// their spacing; the array is changed in place and returned.
			DrawingEntity.XYZ shift = FindGridShift(locations[0], origin.Value, u.Value, v.Value, bounds, sourceOrientation);
			for (int i = 0; i < locations.Length; i++)
			{
				locations[i] += shift;
			}
			return locations;
		}
	}
}
