using System.ComponentModel;

namespace DomainData.Arrangement
{
	public enum LayoutKind
	{
		[Description("By Quantity")]
		RectangularByQuantity,
		[Description("By Spacing")]
		RectangularBySpacing,
		[Description("Path By Spacing")]
		PathBySpacing,
		[Description("Path By Quantity")]
		PathByQuantity,
		[Description("Arc By Spacing")]
		ArcBySpacing,
		[Description("Arc By Quantity")]
		ArcByQuantity,
		[Description("Circle By Quantity")]
		CircleByQuantity,
		// Names other parts use for the same layouts.
		ByQuantity = RectangularByQuantity,
		BySpacing = RectangularBySpacing,
		Rectangular = RectangularBySpacing,
		AlongPath = PathBySpacing,
		LinearPath = PathBySpacing,
		AlongPathQuantity = PathByQuantity,
		LinearPathQty = PathByQuantity,
		AlongArc = ArcBySpacing,
		Spacing = ArcBySpacing,
		AlongArcQuantity = ArcByQuantity,
		Quantity = ArcByQuantity,
		AlongCircleQuantity = CircleByQuantity,
		Circle = CircleByQuantity,
		// Further kinds; a strategy factory that does not know them places by quantity.
		Radial,
		Row,
		Column,
		// The lumen method's layouts: it hands over row and column spacings.
		Fixed = RectangularBySpacing,
		Uniform = RectangularBySpacing
	}
}
