using System.Runtime.CompilerServices;

namespace DomainData.DrawingEntity
{
	/// <summary>
	/// This Interface is used by host based inserts (FlipBlockPoint, FlipBlockHost, FlipBlockHostPoint).
	/// It works with other ui objects to associate the drawing to the right Revit host instance.
	/// It requires a location on elements that may not supply this like past items or ones based on manual entry.
	/// </summary>
	public interface IRevitHostInsert : IHostInsert
	{
		/// <summary>
		/// A location used when the host element cannot give one.
		/// </summary>
		public XYZ RevitLocationPoint { get; }
		public long RevitHostElementIdFallback { get; }
		public string RevitHostFaceStableRepresentationFallback { get; }
		public string RevitHostNameFallback { get; }

		public double ElevationFromLevel { get; }

		//this property is required to support roundtrip of mirroring in revit.
		public bool IsMirrored { get; }

		public string DefinitionRevitHostType { get; }

		public bool ElevationFromLevelEditable { get; }
		public bool ElevationFromLevelVisible { get; }
		public bool LevelEditable { get; }
	}
}
