/*
 * Lists the ceiling grid choices, each with a Description label for display.
 */
using System.ComponentModel;

namespace DomainData.Arrangement
{
	public enum CeilingGridKind
	{
		[Description("Open")]
		Open,
		[Description("Auto")]
		Auto,
		/// <summary>
		/// The by-spacing strategy shifts locations to the grid only for Auto, not for
		/// AutoCentered.
		/// </summary>
		[Description("Auto-Centered")]
		AutoCentered,
		[Description("2x2")]
		TwoByTwo,
		[Description("2x4")]
		TwoByFour,
		[Description("4x2")]
		FourByTwo,
		[Description("600 x 600")]
		SmallRounded,
		[Description("1200 x 1200")]
		Standard,
		[Description("2400 x 2400")]
		Large,
		[Description("Custom")]
		Custom
	}
}
