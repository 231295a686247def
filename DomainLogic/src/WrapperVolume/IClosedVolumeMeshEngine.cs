/*
 * Carries a meshing result: a result lists masses, each mass a list of point loops, and one shared
 * Empty instance stands for none.
 */
using DomainData.DrawingEntity;

namespace DomainLogic.WrapperVolume;

public class ClosedVolumeMass
{
	public IReadOnlyList<XYZ[]> PerimeterLoops { get; }

	public ClosedVolumeMass(IReadOnlyList<XYZ[]> perimeterLoops)
	{
		PerimeterLoops = perimeterLoops;
	}
}

public class ClosedVolumeMeshResult
{
	public static readonly ClosedVolumeMeshResult Empty =
		new(Array.Empty<ClosedVolumeMass>());

	/// <summary>
	/// True when Masses has zero entries, as for Empty.
	/// </summary>
	public bool IsEmpty => Masses.Count == 0;
	public IReadOnlyList<ClosedVolumeMass> Masses { get; }

	public ClosedVolumeMeshResult(IReadOnlyList<ClosedVolumeMass> masses)
	{
		Masses = masses;
	}
}
