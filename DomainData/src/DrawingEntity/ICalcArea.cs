using DomainData.Entity;
using System;
using System.Collections.Generic;

namespace DomainData.DrawingEntity
{
	/// <summary>
	/// A calculation area keeps a separate calculation state for each scene. State refers to the
	/// displayed scene.
	/// </summary>
	public interface ICalcArea : IEntity
	{
		public string Label { get; }
		public string Detail { get; }
		public DrawingEntity.XYZ Basepoint { get; }
		public DrawingEntity.XYZ Normal { get; }

		/// <summary>
		/// Points at which the calc is performed. Should be recalced when areas move or change size.
		/// </summary>
		public Calc.Point[] CalcPoints { get; }

		/// <summary>
		/// Precision of display for calc numbers
		/// </summary>
		public int DisplayPrecision { get; set; }

		/// <summary>
		/// The calc value(s) that are visible
		/// </summary>
		public Calc.Point.CalcValueType DisplayedValues { get; }

		/// <summary>
		/// The DomainData Id of the scene from which the calc is performed.
		/// </summary>
		public Guid DisplayedScene { get; }

		/// <summary>
		/// State of the calc area results (i.e., clean, compiling, stale)
		/// </summary>
		public CalcGrid.CalculationState State { get; set; }

		/// <summary>
		/// Display color of the calc points and values (used to set DrawingAttribute color)
		/// </summary>
		public System.Drawing.Color Color { get; }

		/// <summary>
		/// Set to true to show the calc points in the viewport
		/// </summary>
		public bool ShowPoints { get; set; }

		/// <summary>
		/// Set to true to show the calc point values in the viewport
		/// </summary>
		public bool ShowValues { get; set; }

		/// <summary>
		/// Adjusts the text size in the viewport (used to set DrawingAttribute text size)
		/// </summary>
		public double TextSize { get; set; }

		/// <summary>
		/// Some calc areas have dashed lines for the bounds; visible flag is used to turn these off.
		/// </summary>
		public bool IsVisible { get; set; }

		public Calc.Result Results { get; }

		public Calc.Criteria Criteria { get; }

		public void GenerateCalcPoints();

		public XYZ[] GetCalcPointLocations();

		public Calc.PointValue[] GetCalcPointsLocationWithValue();

		public Guid ParentRegionId { get; set; }

		public BoundingBox BoundingBox();


		public void SetActiveScene(Guid sceneId, Calc.Point.CalcValueType sceneDisplayValues);

		public void SetStaleStatePerScene(Guid sceneId);

		/// <summary>
		/// Marks every scene, Stale by default, so the results get recalculated.
		/// </summary>
		public void SetAllScenesState(CalcGrid.CalculationState state = CalcGrid.CalculationState.Stale);

		public Dictionary<Guid, CalcGrid.CalculationState> GetAllScenesState();

		/// <summary>
		/// Replaces the per-scene states, using a map from an earlier GetAllScenesState call.
		/// </summary>
		public void SetRoundtripScenesState(Dictionary<Guid, CalcGrid.CalculationState> sceneStates);

		public CalcGrid.CalculationState GetSceneState(Guid sceneId);
	}
}
