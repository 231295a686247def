namespace Revit.Utilities.Warp.Storage;

public static partial class DocumentStorage
{
    /// <summary>
    /// Where one calculation grid's result stands in the order of results
    /// (<c>IAnalysisResultsCoordinator.GetLifecycleOrLegacy(calcGridGuid, fallbackOrder)</c>).
    /// </summary>
    public sealed record AnalysisResultLifecycleEntry(Guid CalcGridGuid, int Order);
}
