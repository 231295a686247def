/*
 * Places a fixed number of rows and columns of fixture instances over the parallelogram spanned
 * from Pt2 toward Pt3 and Pt1. GetInstances validates the input, builds the two edge vectors and
 * asks GenerateCenteredGrid for positions. It then gives every position the same orientation,
 * tilt, roll and product id. GenerateCenteredGrid picks a start offset and spacing per axis from
 * the positioning mode, with GetCenteredOffset supplying the cell-centred start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DomainData.Arrangement.Settings;

namespace DomainData.Arrangement.Strategies
{
	public class RectangularByQuantity : IArrangementStrategy
	{
		public string Name { get; init; } = "By Quantity";

		/// <summary>
		/// Reset by every GetInstances call, so it only describes the most recent call: null when
		/// it ran, a message when the input was rejected.
		/// </summary>
		public string Warning { get; private set; }

		public ArrangementInstance[] GetInstances(HydratedSettings settings, DrawingEntity.BoundingBox sourceBounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			Warning = null;
			// Rejected input gives an empty array, not an exception; zero quantities pass
			// validation and give an empty grid further on.
			if (!SettingsValid(settings) || !sourceBounds.IsValid)
			{
				Warning = "Invalid settings";
				return Array.Empty<ArrangementInstance>();
			}
			Settings s = settings.Settings;

			DrawingEntity.XYZ width = s.Pt1 - s.Pt2;
			DrawingEntity.XYZ length = s.Pt3 - s.Pt2;

			DrawingEntity.XYZ basepoint = s.Pt2;
			// The Pt3 edge goes in as GenerateCenteredGrid's width (column) direction and the Pt1
			// edge as its length (row) direction.
			DrawingEntity.XYZ u = length;
			DrawingEntity.XYZ v = width;

			DrawingEntity.XYZ[] locations = GenerateCenteredGrid(basepoint, u, v, s.QuantityRow ?? 0, s.QuantityColumn ?? 0, s.MountingHeight, s.Positioning, sourceBounds, sourceOrientation);
			double orientation = s.Orientation ?? 0.0;
			double tilt = s.Tilt ?? 0.0;
			double roll = s.Roll ?? 0.0;
			Guid productId = s.ProductDefinitionId ?? Guid.Empty;
			return locations.Select((DrawingEntity.XYZ loc) => new ArrangementInstance(loc, orientation, tilt, roll, productId)).ToArray();
		}

		private static DrawingEntity.XYZ[] GenerateCenteredGrid(DrawingEntity.XYZ origin, DrawingEntity.XYZ width, DrawingEntity.XYZ length, int numRows, int numColumns, double mountingHeight, PositionKind position, DrawingEntity.BoundingBox bounds, DrawingEntity.OrientationMatrix sourceOrientation)
		{
			if (!bounds.IsValid)
			{
				bounds.Add(new DrawingEntity.XYZ());
			}
			List<DrawingEntity.XYZ> list = new List<DrawingEntity.XYZ>();
			double widthMagnitude = width.Magnitude;
			double lengthMagnitude = length.Magnitude;
			DrawingEntity.XYZ u = DrawingEntity.XYZ.Normalize(width);
			DrawingEntity.XYZ v = DrawingEntity.XYZ.Normalize(length);
			// Lifts the grid by the mounting height along the cross product of the unit edges, so
			// the order of u and v decides the side.
			origin = (DrawingEntity.XYZ.CrossProduct(u, v) * mountingHeight) + origin;
			if (numRows < 1 || numColumns < 1)
			{
				return list.ToArray();
			}
			// Centred layout splits each side into count equal cells; a single row or column gets
			// no spacing.
			double columnSpacing = ((numColumns > 1) ? (widthMagnitude / numColumns) : 0.0);
			double rowSpacing = ((numRows > 1) ? (lengthMagnitude / numRows) : 0.0);
			double columnStart = GetCenteredOffset(widthMagnitude, columnSpacing, numColumns);
			double rowStart = GetCenteredOffset(lengthMagnitude, rowSpacing, numRows);
			if (position == PositionKind.Centered)
			{
				columnStart = GetCenteredOffset(widthMagnitude, columnSpacing, numColumns);
				rowStart = GetCenteredOffset(lengthMagnitude, rowSpacing, numRows);
			}
			else if (position == PositionKind.Inset)
			{
				DrawingEntity.XYZ footprint = DrawingEntity.OrientationMatrix.TransformLocalToWorld(new DrawingEntity.XYZ(bounds.Width, bounds.Length, 0.0), sourceOrientation);
				DrawingEntity.XYZ footprintAlongWidth = DomainData.GeometryMath.ThreeD.Project(footprint, width);
				DrawingEntity.XYZ footprintAlongLength = DomainData.GeometryMath.ThreeD.Project(footprint, length);
				if (numColumns > 1)
				{
					columnStart = footprintAlongWidth.Magnitude / 2.0;
				}
				if (numRows > 1)
				{
					rowStart = footprintAlongLength.Magnitude / 2.0;
				}
				// Inset: outer fixtures touch the sides and the rest share what remains; side 10,
				// projected footprint 2, three columns give start 1, spacing 4, offsets 1, 5, 9.
				// One column keeps the centred offset.
				columnSpacing = ((numColumns > 1) ? ((widthMagnitude - columnStart * 2.0) / (numColumns - 1)) : 0.0);
				rowSpacing = ((numRows > 1) ? ((lengthMagnitude - rowStart * 2.0) / (numRows - 1)) : 0.0);
			}
			else
			{
				// OnEdge and its alias Edge: the first and last fixtures lie on the sides, so side
				// 10 with three columns gives 0, 5, 10.
				columnSpacing = ((numColumns > 1) ? (widthMagnitude / (numColumns - 1)) : 0.0);
				rowSpacing = ((numRows > 1) ? (lengthMagnitude / (numRows - 1)) : 0.0);
				if (numColumns > 1)
				{
					columnStart = 0.0;
				}
				if (numRows > 1)
				{
					rowStart = 0.0;
				}
			}
			for (int i = 0; i < numColumns; i++)
			{
				double columnOffset = columnStart + i * columnSpacing;
				for (int j = 0; j < numRows; j++)
				{
					double rowOffset = rowStart + j * rowSpacing;
					list.Add(columnOffset * u + rowOffset * v + origin);
				}
			}
			return list.ToArray();
		}

		/// <summary>
		/// With spacing side/count the first formula comes out near zero, so the fallback gives
		/// half a cell: side 10, count 4, spacing 2.5 yields 1.25, then 3.75, 6.25, 8.75. A single
		/// item gets side/2.
		/// </summary>
		private static double GetCenteredOffset(double side, double spacing, int count)
		{
			double offset = ((count > 1) ? ((side - spacing * count) / 2.0) : (side / 2.0));
			if (offset < 1E-05)
			{
				offset = (side - spacing * (count - 1)) / 2.0;
			}
			return offset;
		}

		public bool SettingsValid(HydratedSettings settings)
		{
			// Both quantities must be set, and a positive quantity also needs a positive Width or
			// Length setting; zero quantities pass.
			if (!settings.Settings.QuantityRow.HasValue || !settings.Settings.QuantityColumn.HasValue)
			{
				return false;
			}
			if (settings.Settings.QuantityRow > 0 && settings.Settings.Width <= 0.0)
			{
				return false;
			}
			if (settings.Settings.QuantityColumn > 0 && settings.Settings.Length <= 0.0)
			{
				return false;
			}
			return true;
		}
	}
}
