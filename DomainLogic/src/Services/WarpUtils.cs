/*
 * Converts between the domain drawing model and the Warp engine's types (points, transforms,
 * bounding boxes, colors, enums, parameters), and turns project data into CSV schedule text for
 * power, luminaires and calculation grids. The schedule methods read entities from IProjectData,
 * build row objects, hand them to ScheduleDataTable with the "F2" format and pass the table to
 * CsvWriter. The geometry converters chain together: ToBoundingBox goes through
 * ToOrientedBoundingBox, which uses ToOrientationMatrix and ToXYZ. Every member is static and no
 * state is shared, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

using System.Drawing;
using System.Linq;
using DomainData;
using static DomainData.Calc.Point;
using DomainData.Display;
using DomainData.Entity.Products;
using DomainData.Schedule;
using Turbolift.WarpClasses;
using WarpEngineUtilities;
using WarpBoundingBox = Turbolift.WarpClasses.WarpBoundingBox;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Scene;
using Region = DomainData.DrawingEntity.Region;
using XY = DomainData.DrawingEntity.XY;
using XYZ = DomainData.DrawingEntity.XYZ;

namespace DomainLogic.Services;

public static class WarpUtils
{
	/// <summary>
	/// Builds one power row per room from ProductSchedule's products-by-room map and per-product
	/// wattage, then returns the rows as CSV.
	/// </summary>
	public static string PowerTableStrings(IProjectData data)
	{
		ProductSchedule scheduleHelper = new ProductSchedule(data);
		IEnumerable<Level> floors = data.GetEntityType<Level>();
		string wattUnit = $"Watts/{Units.GetUnitAbbreviation(Units.UnitKind.Area)}";
		string areaUnit = $"Area {Units.GetUnitAbbreviation(Units.UnitKind.Area)}";
		var productWattage = scheduleHelper.GetAllProductWattage();
		var dict = scheduleHelper.GetProductsByRoom();

		List<PowerData> powerDatas = new List<PowerData>();

		foreach (var room in dict)
		{
			// A room whose GetFloor returns null gets area -1. Its PowerDensity is then left
			// empty, but its Area column still shows "-1".
			double area = room.Key.GetFloor()?.Area() ?? -1;
			double wattage = ProductSchedule.CalcWattage(room.Value, productWattage);

			// Rooms whose summed wattage is zero or negative are left out of the table entirely.
			if (wattage <= 0)
			{
				continue;
			}

			// The floor is matched by the room's Level id. If nothing matches, the Floor column is
			// an empty string.
			Level? floor = floors.FirstOrDefault(floors => floors.Id == room.Key.Level);

			// Density is watts over area. For example, 1200 W in a room of area 100 gives "12".
			// The numbers are turned into text with the current culture's ToString.
			PowerData powerData = new PowerData
			{
				Id = room.Key.Id,
				Room = room.Key.Label,
				Floor = floor?.Name ?? "",
				PowerDensity = area > 0 ? (wattage / area).ToString() : string.Empty,
				Quantity = room.Value.Length,
				Area = area.ToString(),
				Watts = wattage.ToString(),
				Bounds = room.Key.BoundingBox()
			};

			powerDatas.Add(powerData);
		}

        return CsvWriter.DataTableToCSVString(ScheduleDataTable.PowerDataToTable(powerDatas, "F2"));
	}

	/// <summary>
	/// With no scene, every scheduled product definition is listed. With a scene, only definitions
	/// whose Id is a key in IncludedLuminaireDefinitionSettings are listed.
	/// </summary>
	public static string LuminaireTableStrings(IProjectData data, SceneDefinition? scene = null)
	{
		ProductSchedule scheduleHelper = new ProductSchedule(data);
		Dictionary<BaseProductDefinition, int> inScene = scheduleHelper.GetSchedule().Where(def => scene == null || scene.IncludedLuminaireDefinitionSettings.ContainsKey(def.Key.Id)).ToDictionary();

		// The IES path is empty, and CandelaData stays null, when a definition has no
		// IesPhotometricData property or that property has no file.
		List<ProductData> productsData = inScene.Keys.Select(x => new ProductData()
		{
			Id = x.Id,
			Label = x.Label,
			Description = x.Description,
			Manufacturer = x.Manufacturer,
			Catalog = x.Catalog,
			IesFile = x.GetProperty<IesPhotometricData>()?.IesFile?.SourcePath ?? string.Empty,
			LightLossFactor = x.LightLossFactor,
			Wattage = (float)x.Wattage,
			CandelaData = x.GetProperty<IesPhotometricData>()?.CandelaData,
		}).ToList();

		// Quantity is looked up again by Id in the filtered schedule. If two definitions share an
		// Id, both rows get the count of whichever one is enumerated first.
		foreach (var def in productsData)
		{
			def.Quantity = inScene.Where(x => x.Key.Id == def.Id).Select(x => x.Value).FirstOrDefault();
		}

		return CsvWriter.DataTableToCSVString(ScheduleDataTable.LuminaireDataToTable(productsData, "F2"));
	}

	/// <summary>
	/// Lists calculation grids, optionally only those in the scene's IncludedCalcAreas, each with
	/// its room and floor, as CSV.
	/// </summary>
	public static string GridTableStrings(IProjectData data, SceneDefinition? scene = null)
	{
		IEnumerable<Level> floors = data.GetEntityType<Level>();
		IEnumerable<Region> rooms = data.GetEntityType<Region>();

		// Both joins are left joins. A grid with no matching parent region, or whose region has no
		// matching floor, is still listed with empty Room or Floor. Rows are sorted by floor name,
		// with empty names first, then by grid label.
		return CsvWriter.DataTableToCSVString(ScheduleDataTable.GridDataToTable(
			(from grid in data.GetEntityType<CalcGrid>().Where(grid => scene == null || scene.IncludedCalcAreas.Contains(grid.Id))
			join room in rooms on grid.ParentRegionId equals room.Id
			into roomGroup
			from room in roomGroup.DefaultIfEmpty()
			join floor in floors on room?.Level equals floor.Id
			into floorGroup
			from floor in floorGroup.DefaultIfEmpty()
			orderby floor?.Name ?? "", grid.Label
			select new GridData()
			{
				// A grid without Criteria passes -1 to Units.ShowValue for its target. A grid
				// without Results gets null in every result column.
				Id = grid.Id,
				Label = grid.Label,
				Detail = grid.Detail,
				Room = room?.Label ?? string.Empty,
				Floor = floor?.Name ?? string.Empty,
				TargetAverage = (float)Units.ShowValue(grid.Criteria?.Average ?? -1, Units.UnitKind.Illuminance),
				Average = grid.Results?.AverageStringNoUnit,
				AverageBelowTarget = grid.Results?.AverageBelowTarget,
				Maximum = grid.Results?.MaximumStringNoUnit,
				Minimum = grid.Results?.MinimumStringNoUnit,
				MaxMin = grid.Results?.MaxMinRatioString,
				AveMin = grid.Results?.AveMinRatioString
			}).ToList(), "F2"));
	}

	/// <summary>
	/// When the Warp box carries a transform, its Min and Max are treated as local coordinates and
	/// an OrientedBoundingBox is returned. Otherwise Min and Max are added directly to an
	/// axis-aligned box.
	/// </summary>
	public static BoundingBox ToBoundingBox(WarpBoundingBox warpBoundingBox)
	{
		if (warpBoundingBox.Transform is not null) 
			return ToOrientedBoundingBox(warpBoundingBox,warpBoundingBox.Transform);

		var boundingBox = new BoundingBox();
		boundingBox.Add(ToXYZ(warpBoundingBox.Min));
		boundingBox.Add(ToXYZ(warpBoundingBox.Max));

		return boundingBox;
	}

	/// <summary>
	/// The center is found in local space and then moved to world space through the rotation and
	/// origin. The half-extents and axes stay local. For example, min (0,0,0) and max (2,4,6) give
	/// local center (1,2,3) and half-extents 1, 2 and 3.
	/// </summary>
	private static OrientedBoundingBox ToOrientedBoundingBox(WarpBoundingBox warpBoundingBox,
		WarpTransform warpTransform)
	{
		var min = ToXYZ(warpBoundingBox.Min);
		var max = ToXYZ(warpBoundingBox.Max);

		var localCenter = (min + max) / 2.0;

		var matrix = ToOrientationMatrix(warpTransform);
		var origin = ToXYZ(warpTransform.Origin);

		var worldCenter = OrientationMatrix.TransformLocalLocationToWorld(localCenter, matrix, origin);

		double halfX = (max.X - min.X) / 2.0;
		double halfY = (max.Y - min.Y) / 2.0;
		double halfZ = (max.Z - min.Z) / 2.0;
		
		return new OrientedBoundingBox(worldCenter, matrix.I, matrix.J, matrix.K, halfX, halfY, halfZ);
	}

	/// <summary>
	/// The basis vectors are normalized first, so any scale carried in the Warp basis is dropped.
	/// Only the axis directions reach the OrientationMatrix.
	/// </summary>
	public static OrientationMatrix ToOrientationMatrix(WarpTransform warpTransform)
	{
		var basisVectors = warpTransform.GetNormalizedBasisVectors();
		var rotBasisX = basisVectors[0];
		var rotBasisY = basisVectors[1];
		var rotBasisZ = basisVectors[2];

		return new OrientationMatrix(ToXYZ(rotBasisX), ToXYZ(rotBasisY), ToXYZ(rotBasisZ));
	}

	/// <summary>
	/// Because it goes through ToOrientationMatrix, the resulting Transform keeps the origin and
	/// axis directions but not any scale.
	/// </summary>
	public static Transform ToTransform(WarpTransform warpTransform)
	{
		return new Transform(ToXYZ(warpTransform.Origin), ToOrientationMatrix(warpTransform));
	}
	
	public static XY ToXY(WarpXY vert)
	{
		return new XY(vert.X, vert.Y);
	}

	public static XYZ ToXYZ(WarpXYZ vert)
	{
		return new XYZ(vert.X, vert.Y, vert.Z);
	}

	/// <summary>
	/// A null input gives null rather than a zero point.
	/// </summary>
	public static XYZ? ToXYZNullable(WarpXYZ? vert)
	{
		return vert is not null ? new XYZ(vert.X, vert.Y, vert.Z) : null;
	}

	public static WarpXYZ ToWarpXYZ(XYZ vert)
	{
		return new WarpXYZ(vert.X, vert.Y, vert.Z);
	}

	public static WarpXY ToWarpXY(XY vert)
	{
		return new WarpXY(vert.X, vert.Y);
	}

	/// <summary>
	/// Alpha is not read, so the result is always fully opaque.
	/// </summary>
	public static Color ToColor(WarpMaterial warpMaterial)
	{
		return Color.FromArgb(warpMaterial.Color.Red, warpMaterial.Color.Green, warpMaterial.Color.Blue);
	}

	/// <summary>
	/// Any Warp value other than the three listed maps to None.
	/// </summary>
	public static DomainData.Calc.Point.CalcValueType ToCalcValueType(Turbolift.WarpClasses.PointValueTypes pointValueType) => pointValueType switch
	{
		Turbolift.WarpClasses.PointValueTypes.Illuminance => DomainData.Calc.Point.CalcValueType.Illuminance,
		Turbolift.WarpClasses.PointValueTypes.Luminance => DomainData.Calc.Point.CalcValueType.Luminance,
		Turbolift.WarpClasses.PointValueTypes.Combination => DomainData.Calc.Point.CalcValueType.Combination,
		_ => DomainData.Calc.Point.CalcValueType.None
	};
	
	/// <summary>
	/// Unlisted values, including None, fall back to the enum's default (zero) value.
	/// </summary>
	public static Turbolift.WarpClasses.PointValueTypes ToPointValueTypes(DomainData.Calc.Point.CalcValueType calcValueType) => calcValueType switch
	{
		DomainData.Calc.Point.CalcValueType.Illuminance => Turbolift.WarpClasses.PointValueTypes.Illuminance,
		DomainData.Calc.Point.CalcValueType.Luminance => Turbolift.WarpClasses.PointValueTypes.Luminance,
		DomainData.Calc.Point.CalcValueType.Combination => Turbolift.WarpClasses.PointValueTypes.Combination,
		_ => default(Turbolift.WarpClasses.PointValueTypes)
	};

	/// <summary>
	/// Unlisted states map to Unsupported, while the reverse mapping in ToCalculationState sends
	/// unlisted statuses to None.
	/// </summary>
	public static CalcStatus ToCalcStatus(CalcGrid.CalculationState state) => state switch
	{
		CalcGrid.CalculationState.Calculated => CalcStatus.Calculated,
		CalcGrid.CalculationState.None => CalcStatus.None,
		CalcGrid.CalculationState.Unsupported => CalcStatus.Unsupported,
		_ => CalcStatus.Unsupported
	};

	/// <summary>
	/// The alpha channel is dropped.
	/// </summary>
	internal static WarpColor ToWarpColor(Color color)
	{
		return new WarpColor(){Red = color.R, Green = color.G, Blue = color.B};
	}

	/// <summary>
	/// Copies the matrix axes unscaled. The determinant is recomputed only after every basis vector
	/// is set, so it matches them.
	/// </summary>
	public static WarpTransform ToWarpTransform(XYZ basePoint,OrientationMatrix matrix)
	{
		var warpTransform = new WarpTransform();

		warpTransform.BasisX = new WarpXYZ(matrix.I.X, matrix.I.Y, matrix.I.Z);
		warpTransform.BasisY = new WarpXYZ(matrix.J.X, matrix.J.Y, matrix.J.Z);
		warpTransform.BasisZ = new WarpXYZ(matrix.K.X, matrix.K.Y, matrix.K.Z);

		warpTransform.Origin = new WarpXYZ(basePoint.X, basePoint.Y, basePoint.Z);

		warpTransform.Determinant = warpTransform.ComputeDeterminant();

		return warpTransform;
	}

	public static WarpTransform ToWarpTransform(XYZ basePoint, OrientationMatrix matrix, XYZ scale)
	{
		var warpTransform = new WarpTransform();

		warpTransform.BasisX = new WarpXYZ(matrix.I.X * scale.X, matrix.I.Y * scale.X, matrix.I.Z * scale.X);
		warpTransform.BasisY = new WarpXYZ(matrix.J.X * scale.Y, matrix.J.Y * scale.Y, matrix.J.Z * scale.Y);
		warpTransform.BasisZ = new WarpXYZ(matrix.K.X * scale.Z, matrix.K.Y * scale.Z, matrix.K.Z * scale.Z);

		warpTransform.Origin = new WarpXYZ(basePoint.X, basePoint.Y, basePoint.Z);

		warpTransform.Determinant = warpTransform.ComputeDeterminant();

		return warpTransform;
	}

	/// <summary>
	/// This is only the 3x3 Rotation part of the matrix
	/// </summary>
	public static WarpTransform ToWarpTransform(OrientationMatrix matrix)
	{
		// Origin and Determinant are not assigned here, so they keep whatever WarpTransform's
		// constructor gives them.
		var warpTransform = new WarpTransform();

		warpTransform.BasisX = new WarpXYZ(matrix.I.X, matrix.I.Y, matrix.I.Z);
		warpTransform.BasisY = new WarpXYZ(matrix.J.X, matrix.J.Y, matrix.J.Z);
		warpTransform.BasisZ = new WarpXYZ(matrix.K.X, matrix.K.Y, matrix.K.Z);
		
		return warpTransform;
	}

	public static CalcGrid.CalculationState ToCalculationState(CalcStatus calcStatus) => calcStatus switch
	{
		CalcStatus.Calculated => CalcGrid.CalculationState.Calculated,
		CalcStatus.None => CalcGrid.CalculationState.None,
		CalcStatus.Unsupported => CalcGrid.CalculationState.Unsupported,
		_ => CalcGrid.CalculationState.None
	};

	/// <summary>
	/// Several Warp styles, including the isoline, spectrum and skeleton on-line styles and
	/// wireframe, collapse to ShadingWithEdges. The mapping cannot be reversed uniquely.
	/// </summary>
	public static DisplayMode ToDisplayMode(WarpDisplayStyle displayStyle) => displayStyle switch
	{
		WarpDisplayStyle.Realistic => DisplayMode.Rendered,
		WarpDisplayStyle.Ray_traced => DisplayMode.RayTrace,
		WarpDisplayStyle.On_line_Isolines => DisplayMode.ShadingWithEdges,
		WarpDisplayStyle.On_line_Spectrum => DisplayMode.ShadingWithEdges,
		WarpDisplayStyle.On_line_Solid => DisplayMode.OnLineSolid,
		WarpDisplayStyle.On_line_Skeleton => DisplayMode.ShadingWithEdges,
		WarpDisplayStyle.Shading_with_Edges => DisplayMode.ShadingWithEdges,
		WarpDisplayStyle.Wireframe => DisplayMode.ShadingWithEdges,
		WarpDisplayStyle.High_Contrast => DisplayMode.HighContrast,
		_ => DisplayMode.ShadingWithEdges
	};

	/// <summary>
	/// Looks up the first parameter whose name matches without regard to case. Strings are returned
	/// as they are, except under the exact name "Color", which is parsed with ColorFromString. A
	/// null value falls back to defaultValue.
	/// </summary>
	public static object GetParameter(this List<WarpParameterData> parameters, string name, object defaultValue)
	{
		var param = parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

		if (param is null) return defaultValue;

		// Convert to appropriate type if needed
		if (param.Value is string strValue)
		{
			if (param.Name == "Color")
			{
				return ColorFromString(strValue);
			}
			return strValue;
		}

		if (param.Value is float floatValue)
		{
			return floatValue;
		}

		return param.Value ?? defaultValue;
	}

	/// <summary>
	/// Expects hex in the #AARRGGBB form that ColorToString writes. For example, "#FFFF0000" parses
	/// to 0xFFFF0000, which is opaque red. Any parse failure, including null or non-hex text,
	/// returns Color.Transparent.
	/// </summary>
	public static Color ColorFromString(string colorString)
	{
		try
		{
			// Remove the '#' if present
			if (colorString.StartsWith("#"))
			{
				colorString = colorString.Substring(1);
			}

			return Color.FromArgb(int.Parse(colorString, NumberStyles.HexNumber));
		}
		catch
		{
			return Color.Transparent;
		}
	}

	/// <summary>
	/// Alpha is written first, so the output parses back through ColorFromString.
	/// </summary>
	public static string ColorToString(Color color)
	{
		return $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
	}

	/// <summary>
	/// Compares exactly, with case, against each enum member's name. Any other text, including
	/// null, gives Unspecified.
	/// </summary>
	public static ProductShape ToLuminaireShape(string shapeString)
	{
		if(ProductShape.Round.ToString() == shapeString)
		{
			return ProductShape.Round;
		}

		if (ProductShape.Grid.ToString() == shapeString)
		{
			return ProductShape.Grid;
		}
		
		if (ProductShape.Linear.ToString() == shapeString)
		{
			return ProductShape.Linear;
		}

		if (ProductShape.Square.ToString() == shapeString)
		{
			return ProductShape.Square;
		}

		if (ProductShape.Plane.ToString() == shapeString)
		{
			return ProductShape.Plane;
		}

		if (ProductShape.Cone.ToString() == shapeString)
		{
			return ProductShape.Cone;
		}

		return ProductShape.Unspecified;
	}

	/// <summary>
	/// Extracts the RGB values from a color, normalizes them to the 0-1 range, 
	/// and uses WarpEngineUtilities.ConvertRGBToReflectance to compute the reflectance.
	/// </summary>
	/// <param name="color">The color to extract reflectance from.</param>
	/// <returns>The reflectance computed from the color.</returns>
	public static float CalculateReflectanceFromColor(Color color)
	{
		// The out parameter overwrites this initial value. The channels are scaled to 0–1, so
		// (255,128,0) is passed as (1, about 0.502, 0).
		float reflectance = 0.0f;
		
		WarpEngineUtilities.WarpEngineUtilities.ConvertRGBToReflectance(
			new[] { color.R / 255.0f, color.G / 255.0f, color.B / 255.0f }, out reflectance);

		return reflectance;
	}
}
