namespace DomainData.DrawingEntity
{
	/// <summary>
	/// This is used on standard host types we support ie. <c>DomainData.DrawingEntity.LineloopArea : IRevitHost</c>.
	/// User selection does not always map cleanly to an ElementId in revit.
	/// </summary>
	public interface IRevitHost
	{
		/// <summary>
		/// Assigned on creation
		/// </summary>
		public long RevitHostElementId { get; set; }

		/// <summary>
		/// Face ref is stored as the id for the roundtrip on the face since we don't track the face as a revit object.
		/// </summary>
		public string RevitHostFaceStableRepresentation { get; set; }
	}
}
