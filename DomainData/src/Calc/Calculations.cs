/*
 * Reduces a calculation grid's points to summary statistics for its displayed scene, then formats
 * them for display and compares them with the grid's criteria. The Result constructor computes
 * every value once from the grid, and the string and target properties read those stored values
 * afterwards. Validation checks float readings against a small negative tolerance. Values holds
 * direct, indirect and total illuminance, with -1 meaning that no value has been set.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using System;
using System.Linq;

namespace DomainData.Calc;

public class Result
{
	private float average;
	private float minimum;
	private float maximum;

	internal Result() { }

	/// <summary>
	/// All statistics are computed here from the grid's current points and scene, so a Result does
	/// not reflect later changes to the grid.
	/// </summary>
	public Result(ICalcArea grid)
	{
		ParentGrid = grid.Id;
		Scene = grid.DisplayedScene;
		Average = CalcAverage(grid.CalcPoints, grid.DisplayedScene, grid.DisplayPrecision);
		Minimum = CalcMinimum(grid.CalcPoints, grid.DisplayedScene, grid.DisplayPrecision);
		Maximum = CalcMaximum(grid.CalcPoints, grid.DisplayedScene, grid.DisplayPrecision);
		AveMinRatio = CalcAveMinRatio(grid.CalcPoints, grid.DisplayedScene, grid.DisplayPrecision);
		MaxMinRatio = CalcMaxMinRatio(grid.CalcPoints, grid.DisplayedScene, grid.DisplayPrecision);
		State = grid.State;
		// Builds a numeric format string from the grid's precision; for example, a precision of 1
		// gives "N1".
		Format = "N" + grid.DisplayPrecision;
		// Total illuminance leaves ValueKind empty, so the summaries print no heading line. Any
		// value not matched here keeps the default "Not Set".
		if (grid.DisplayedValues == Point.CalcValueType.IndirectIlluminance)
		{
			ValueKind = "Indirect";
		}
		else if (grid.DisplayedValues == Point.CalcValueType.DirectIlluminance)
		{
			ValueKind = "Direct";
		}
		else if (grid.DisplayedValues == Point.CalcValueType.NotSet)
		{
			ValueKind = "Not Set";
		}
		else if (grid.DisplayedValues == Point.CalcValueType.TotalIlluminance)
		{
			ValueKind = string.Empty;
		}
		Target = grid.Criteria;
		// Only the first point is checked, so HasValues depends on whether that one point holds a
		// value for the scene.
		if (grid.CalcPoints.Length != 0 && grid.CalcPoints[0].HasValue(grid.DisplayedScene))
		{
			HasValues = true;
		}
	}

	public bool HasValues { get; internal set; }
	public Guid ParentGrid { get; internal set; }
	public Guid Scene { get; internal set; }
	public Criteria Target { get; set; }
	public CalcGrid.CalculationState State { get; set; }
	public string Unit => Units.GetUnitAbbreviation(Units.UnitKind.Illuminance);
	public float Average
	{
		// The field holds the computed value, and the getter passes it through Units.ShowValue
		// every time it is read.
		get => (float)Units.ShowValue(average, Units.UnitKind.Illuminance);
		set => average = value;
	}
	public float Minimum
	{
		get => (float)Units.ShowValue(minimum, Units.UnitKind.Illuminance);
		set => minimum = value;
	}
	public float Maximum
	{
		get => (float)Units.ShowValue(maximum, Units.UnitKind.Illuminance);
		set => maximum = value;
	}
	public float AveMinRatio { get; set; }
	public float MaxMinRatio { get; set; }
	public string ValueKind { get; internal set; } = "Not Set";
	public string Format { get; set; } = "N2";
	public string AverageString => AdjustForState(this.Average.ToString(Format) + " " + Unit);
	public string MinimumString => AdjustForState(this.Minimum.ToString(Format) + " " + Unit);
	public string MaximumString => AdjustForState(this.Maximum.ToString(Format) + " " + Unit);
	public string AverageStringNoUnit => AdjustForState(this.Average.ToString(Format));
	public string MinimumStringNoUnit => AdjustForState(this.Minimum.ToString(Format));
	public string MaximumStringNoUnit => AdjustForState(this.Maximum.ToString(Format));
	/// <summary>
	/// When the minimum is not positive, the ratio is -1 by construction, so "--" is shown instead
	/// of formatting it.
	/// </summary>
	public string AveMinRatioString => Minimum > 0 ? AdjustForState(this.AveMinRatio.ToString(Format) + ":1") : "--";
	public string MaxMinRatioString => Minimum > 0 ? AdjustForState(this.MaxMinRatio.ToString(Format) + ":1") : "--";
	/// <summary>
	/// These checks compare the target with the stored fields rather than with the
	/// display-converted properties.
	/// </summary>
	public bool AverageBelowTarget => Target != null && Target.AverageEnabled && (Target.Average > average);
	public bool MinimumBelowTarget => Target != null && Target.MinimumEnabled && (Target.Minimum > minimum);
	public bool MaximumAboveTarget => Target != null && Target.MaximumEnabled && (Target.Maximum < maximum);
	/// <summary>
	/// A minimum that is not positive counts as exceeding the ratio target, since no valid ratio
	/// exists.
	/// </summary>
	public bool MaxMinRatioAboveTarget => Target != null && Target.MaxMinRatioEnabled && (Minimum <= 0 || Target.MaxMinRatio < MaxMinRatio);
	public bool AveMinAboveTarget => Target != null && Target.AveMinRatioEnabled && (Minimum <= 0 || Target.AveMinRatio < AveMinRatio);
	/// <summary>
	/// With no values or an uncalculated state, the result is "--". A stale result is wrapped in
	/// angle brackets, so "12.50" becomes "&lt;12.50&gt;".
	/// </summary>
	private string AdjustForState(string s)
	{
		if (!HasValues)
		{ return "--"; }
		return State switch
		{
			CalcGrid.CalculationState.NotCalculated => "--",
			CalcGrid.CalculationState.Stale => "<" + s + ">",
			_ => s,
		};
	}
	public string Summary
	{
		get
		{
			string s = string.Empty;
			if (!string.IsNullOrEmpty(ValueKind))
				s = ValueKind + "\n";
			return s +
			$"Average: {AverageString}\n" +
			$"Maximum: {MaximumString}\n" +
			$"Minimum: {MinimumString}\n" +
			$"Ave/Min: {AveMinRatioString}\n" +
			$"Max/Min: {MaxMinRatioString}";
		}
	}
	public string ShortSummary
	{
		get
		{
			string s = string.Empty;
			if (!string.IsNullOrEmpty(ValueKind))
				s = ValueKind + "\n";
			return s +
				$"Avg: {AverageString}\n" +
				$"Min: {MinimumString}\n" +
				$"Max: {MaximumString}";
		}
	}
	/// <summary>
	/// Only points flagged Included take part. If no point is included, the method returns 0
	/// instead of letting Average throw on an empty sequence.
	/// </summary>
	private static float CalcAverage(Point[] CalcPoints, Guid scene, int DisplayPrecision)
	{
		if (!Array.Exists(CalcPoints, x => x.Included))
		{ return 0f; }
		float average = CalcPoints.Where(x => x.Included).Select(x => x.GetValue(scene)).Average();
		// The value is rounded to the display precision; for example, 3.456 with a precision of 2
		// becomes 3.46.
		return MathF.Round(average, DisplayPrecision);
	}
	private static float CalcMinimum(Point[] CalcPoints, Guid scene, int DisplayPrecision)
	{
		if (!Array.Exists(CalcPoints, x => x.Included))
		{ return 0f; }
		float minimum = CalcPoints.Where(x => x.Included).Select(x => x.GetValue(scene)).Min();
		return MathF.Round(minimum, DisplayPrecision);
	}
	private static float CalcMaximum(Point[] CalcPoints, Guid scene, int DisplayPrecision)
	{
		if (!Array.Exists(CalcPoints, x => x.Included))
		{ return 0f; }
		float maximum = CalcPoints.Where(x => x.Included).Select(x => x.GetValue(scene)).Max();
		return MathF.Round(maximum, DisplayPrecision);
	}
	private static float CalcMaxMinRatio(Point[] CalcPoints, Guid scene, int DisplayPrecision)
	{
		float min = CalcMinimum(CalcPoints, scene, DisplayPrecision);
		float max = CalcMaximum(CalcPoints, scene, DisplayPrecision);
		// The ratio is built from the already rounded minimum and maximum; for example, a min of 2
		// and a max of 10 give 5. A min of zero or less yields -1.
		return min <= 0 ? -1 : MathF.Round(max / min, DisplayPrecision);
	}
	private static float CalcAveMinRatio(Point[] CalcPoints, Guid scene, int DisplayPrecision)
	{
		float min = CalcMinimum(CalcPoints, scene, DisplayPrecision);
		float ave = CalcAverage(CalcPoints, scene, DisplayPrecision);
		return min <= 0 ? -1 : MathF.Round(ave / min, DisplayPrecision);
	}
}

public static class Validation
{
	/// <summary>
	/// Values slightly below zero, down to -0.001, still pass, so small negative noise is accepted.
	/// </summary>
	private const float minimumValidValue = -0.001f;
	public static bool IsValid(float val) => !float.IsNaN(val) && !float.IsInfinity(val) && val >= minimumValidValue;
	/// <summary>
	/// A null array is invalid, while an empty array passes because TrueForAll holds vacuously.
	/// </summary>
	public static bool IsValid(float[] val) => val is null ? false : Array.TrueForAll(val, IsValid);
}

public class Values
{
	public bool HasValues(Point.CalcValueType type) => type switch
	{
		Point.CalcValueType.DirectIlluminance => DirectIlluminance >= 0,
		Point.CalcValueType.IndirectIlluminance => IndirectIlluminance >= 0,
		Point.CalcValueType.TotalIlluminance => TotalIlluminance >= 0,
		_ => false,
	};
	/// <summary>
	/// The -1 default marks a value as unset, which is why HasValues tests for &gt;= 0.
	/// </summary>
	public float TotalIlluminance { get; set; } = -1;
	public float DirectIlluminance { get; set; } = -1;
	public float IndirectIlluminance { get; set; } = -1;
	/// <summary>
	/// Types other than the three illuminance kinds are ignored silently.
	/// </summary>
	private void SetValue(Point.CalcValueType type, float val)
	{
		switch (type)
		{
			case Point.CalcValueType.DirectIlluminance:
				DirectIlluminance = val; break;
			case Point.CalcValueType.IndirectIlluminance:
				IndirectIlluminance = val; break;
			case Point.CalcValueType.TotalIlluminance:
				TotalIlluminance = val; break;
			default:
				break;
		}
	}
	/// <summary>
	/// The getter returns -1 for an unmatched type, which matches the unset convention.
	/// </summary>
	public float this[Point.CalcValueType type]
	{
		get => type switch
		{
			Point.CalcValueType.DirectIlluminance => DirectIlluminance,
			Point.CalcValueType.IndirectIlluminance => IndirectIlluminance,
			Point.CalcValueType.TotalIlluminance => TotalIlluminance,
			_ => -1,
		};
		set => SetValue(type, value);
	}
}
