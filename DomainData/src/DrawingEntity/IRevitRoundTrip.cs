/*
 * Internal contract carrying a settable Revit instance id for round trips.
 */
namespace DomainData.DrawingEntity
{
	internal interface IRevitRoundTrip
	{
		public long RevitInstanceId { get; set; }
	}
}
