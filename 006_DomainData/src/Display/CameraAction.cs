namespace DomainData.Display
{
	
	public enum CameraAction
	{
		None = 0,
		In = 1,
		Out = 2,
		All = 3,
		Into = 4,
		Preset = 5,
		ToggleProjection = 6,
		ZoomWindow = 7,
		ZoomBounds = 8,
		ClipBounds = 9,
		ClipAdjust = 10,
		Top = 11,
		SetView = 12,
		ToggleRCP = 13,
		SetEdges = 14,
		SetWorkplane = 15,
		SetSection = 16,
	}
}
