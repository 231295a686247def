using Autodesk.Revit.DB;

namespace Revit.Utilities.Design;

/// <summary>
/// What applying the design-area decision did, and the design-area instance left in the view
/// afterwards (null when there is none).
/// </summary>
public sealed record DesignAreaDecisionOutcome(DesignAreaActionStatus Status, ElementId? ResidualInstanceId);
