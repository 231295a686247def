/*
 * Contract for layout strategies: check the settings, turn them and a fixture's bounds and
 * orientation into placed instances, and expose a warning.
 */
namespace DomainData.Arrangement
{
	public interface IArrangementStrategy
	{
		string Name { get; init; }
		public ArrangementInstance[] GetInstances(HydratedSettings settings, DrawingEntity.BoundingBox sourceBounds, DrawingEntity.OrientationMatrix sourceOrientation);
		public bool SettingsValid(HydratedSettings settings);
		public string Warning { get;  }
	}
}
