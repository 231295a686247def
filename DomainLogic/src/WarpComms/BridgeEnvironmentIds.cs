/*
 * Holds integer environment identifiers; NormalizeForBuild returns Production whatever value it
 * receives.
 */
namespace DomainLogic.WarpComms;

public static class BridgeEnvironmentIds
{
	public const int Dev = 0;
	public const int QA = 1;
	public const int Production = 3;

	public static int NormalizeForBuild(int environment)
	{
		return Production;
	}
}
