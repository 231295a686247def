namespace DomainLogic.WrapperVolume;

public class WrapperVolumeOptions
{
	public static readonly WrapperVolumeOptions Default = new();

	/// <summary>
	/// Voxel edge length in mm.
	/// Smaller values = finer detail but more faces. Default = 1 mm.
	/// </summary>
	public double VoxelStep { get; init; } = 1.0;

	/// <summary>
	/// Horizontal dilation radius in mm. Gaps between regions up to
	/// <c>2 × HorizontalDilation</c> in XY will be fully closed.
	/// Default = 1 mm.
	/// </summary>
	public double HorizontalDilation { get; init; } = 1.0;

	/// <summary>
	/// Vertical dilation radius in mm. Gaps between stacked layers up to
	/// <c>2 × VerticalDilation</c> in Z will be fully closed.
	/// Default = 3 mm.
	/// </summary>
	public double VerticalDilation { get; init; } = 3.0;
}
