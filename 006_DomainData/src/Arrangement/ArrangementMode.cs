using System.ComponentModel;

namespace DomainData.Arrangement
{
	public enum ArrangementMode
	{
		[Description("By Spacing")]
		BySpacing,
		[Description("By Quantity")]
		ByQuantity
	}
}
