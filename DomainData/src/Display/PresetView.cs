namespace DomainData.Display
{
	
	public enum PresetView
	{
		Plan = 0,
		North = 1,
		South = 2,
		West = 3,
		East = 4,
		NorthWest = 5,
		NorthEast = 6,
		SouthWest = 7,
		SouthEast = 8,
		RCP = 9,
		/// <summary>The view a drawing opens in: the plan.</summary>
		Default = Plan
	}
}
