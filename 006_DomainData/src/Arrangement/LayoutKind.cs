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
		CircleByQuantity
	}
}
