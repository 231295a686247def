/*
 * Names how a layout is specified; each alias shares its main member's value, so it compares equal
 * to that member.
 */
using System.ComponentModel;

namespace DomainData.Arrangement
{
	public enum ArrangementMode
	{
		[Description("By Spacing")]
		BySpacing,
		[Description("By Quantity")]
		ByQuantity,
		// Names other parts use for the same modes.
		Spacing = BySpacing,
		SetBySpacing = BySpacing,
		SpecifyRowSpacing = BySpacing,
		Quantity = ByQuantity,
		ByCount = ByQuantity,
		SetByQuantity = ByQuantity,
		SpecifyQuantity = ByQuantity,
		OverallQuantity = ByQuantity,
		/// <summary>
		/// Linear follows the last alias, so it is 2, one past ByQuantity.
		/// </summary>
		[Description("Linear")]
		Linear,
		[Description("Rectangle")]
		Rectangle,
		[Description("Columns")]
		ManualRectangularColumn,
		[Description("Rows")]
		ManualRectangularRow
	}
}
