namespace DomainData.Calc
{
	public enum CalcLimitMode
	{
		None,
		Minimum,
		Maximum,
		Custom
	}
}
