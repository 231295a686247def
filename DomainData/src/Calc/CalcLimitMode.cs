namespace DomainData.Calc
{
	public enum CalcLimitMode
	{
		None,
		Minimum,
		Maximum,
		Custom,
		// Names other parts use for the same modes.
		Min = Minimum,
		Max = Maximum,
		CustomValue = Custom
	}
}
