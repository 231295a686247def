/*
 * Chooses how grid strategies set fixtures against the area's sides; Edge is another name for
 * OnEdge.
 */
using System.ComponentModel;

namespace DomainData.Arrangement
{
	public enum PositionKind
	{
		[Description("Centered")]
		Centered = 0,
		[Description("Inside")] 
		Inset = 1,
		[Description("On Boundary")]
		OnEdge = 2,
		/// <summary>The same as OnEdge.</summary>
		Edge = OnEdge
	}
}
