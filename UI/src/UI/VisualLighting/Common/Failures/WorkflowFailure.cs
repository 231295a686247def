/*
 * Turns an exception from a Visual® Lighting workflow into a title and message for the user.
 * Describe asks Match for a specific explanation and falls back to Generic when there is none,
 * then keeps the original exception with the text. Match tests known exception kinds in a fixed
 * order. Find looks for each kind anywhere in the inner-exception chain or inside aggregate
 * exceptions, so the first kind in Match's order wins even when another kind is nested elsewhere.
 * Most texts depend on the operation: Export text says Visual® Lighting cannot start, while any
 * other operation adds that no changes were applied.
 */
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Warp.BridgeCore.Models;
using Warp.Import;

namespace UI.VisualLighting.Common.Failures;

/// <summary>
/// Keeps the operation and the original exception next to the display text, so callers can still
/// inspect the cause, as IsVisualAlreadyRunning does.
/// </summary>
internal sealed record WorkflowFailure(
    WorkflowOperation Operation,
    string Title,
    string Message,
    Exception? Exception
)
{
    /// <summary>
    /// These titles are constants so code outside this record can use the same strings that
    /// AlreadyRunning and Generic produce.
    /// </summary>
    internal const string AlreadyRunningTitle = "Visual® Lighting Is Already Running";
    internal const string GenericExportTitle = "Visual® Lighting Closed Unexpectedly";

    /// <summary>
    /// Searches nested inner and aggregate exceptions as well, and is false when Exception is null.
    /// </summary>
    public bool IsVisualAlreadyRunning => Find<VisualLightingAlreadyRunningException>(Exception) != null;

    /// <summary>
    /// Always returns a failure with text: a null or unrecognised exception gets the Generic
    /// wording for the operation.
    /// </summary>
    public static WorkflowFailure Describe(WorkflowOperation operation, Exception? exception)
    {
        // Match returns a nullable tuple, so the null-coalescing operator picks Generic only when
        // no specific case matched, and the tuple is then deconstructed.
        var (title, message) = Match(operation, exception) ?? Generic(operation);

        return new WorkflowFailure(operation, title, message, exception);
    }

    /// <summary>
    /// Returns null when nothing specific applies. Each check searches the whole exception tree, so
    /// the order of the checks decides which explanation the user sees.
    /// </summary>
    private static (string Title, string Message)? Match(
        WorkflowOperation operation,
        Exception? exception
    )
    {
        // A missing exception has nothing to match, so Describe falls back to Generic.
        if (exception == null)
            return null;

        if (Find<BridgeInstallationException>(exception) != null)
            return (
                "Visual® Lighting Could Not Start",
                "A required Visual® Lighting component is missing or could not start.\n"
                    + "Repair or reinstall Visual® Lighting, then try again."
            );

        var alreadyRunning = Find<VisualLightingAlreadyRunningException>(exception);

        // The running state carried by the exception selects the wording in AlreadyRunning.
        if (alreadyRunning != null)
            return AlreadyRunning(alreadyRunning.Running);

        // This is checked before BridgeConnectionException, so a tree containing both reports the
        // lost connection.
        if (Find<BridgeConnectionLostException>(exception) != null)
            return (
                "Connection to Visual® Lighting Lost",
                "Revit and Visual® Lighting are no longer connected.\n"
                    + "Click Open Visual® to start a new session."
            );

        if (Find<BridgeConnectionException>(exception) != null)
            return (
                "Visual® Lighting Did Not Finish Starting",
                "Visual® Lighting was started but did not respond in time.\n"
                    + "Click Open Visual® to try again."
            );

        var conflict = Find<LuminaireFamilyConflictException>(exception);

        // The message names the conflicting family taken from the exception.
        if (conflict != null)
            return (
                Title: "Luminaire Family Conflict",
                Message: $"The Revit family '{conflict.FamilyName}' conflicts with a luminaire being imported.\n"
                    + "Close it in the Family Editor, or rename or remove the conflicting family.\n"
                    + "Then try again. No changes were applied."
            );

        // Both branches share the title and differ only in the message, as in the checks that
        // follow.
        if (Find<FamilyTemplateNotFoundException>(exception) != null)
            return operation == WorkflowOperation.Export
                ? (
                    "Revit Family Template Not Found",
                    "Visual® Lighting cannot start because a required Revit family template was not found.\n"
                        + "Repair Revit or verify the Family Template Path in Revit Options."
                )
                : (
                    "Revit Family Template Not Found",
                    "A required Revit family template was not found.\n"
                        + "Repair Revit or verify the Family Template Path in Revit Options.\n"
                        + "No changes were applied."
                );

        var sharedParameter = Find<SharedParameterCreationException>(exception);

        if (sharedParameter != null)
        {
            // Example: with an empty or null DefinitionName and GroupName "Lighting", target is
            // "group 'Lighting'". With DefinitionName "Lux" it becomes "definition 'Lux' in group
            // 'Lighting'".
            var target = string.IsNullOrEmpty(sharedParameter.DefinitionName)
                ? $"group '{sharedParameter.GroupName}'"
                : $"definition '{sharedParameter.DefinitionName}' in group "
                    + $"'{sharedParameter.GroupName}'";

            return operation == WorkflowOperation.Export
                ? (
                    "Shared Parameter Could Not Be Created",
                    $"Visual® Lighting cannot start because Revit could not create or reuse the shared parameter {target}.\n" +
                    "In Manage > Shared Parameters, check the configured file for a conflicting name or invalid characters.\n" +
                    "Then try again."
                )
                : (
                    "Shared Parameter Could Not Be Created",
                    $"Revit could not create or reuse the shared parameter {target}.\n" +
                    "In Manage > Shared Parameters, check the configured file for a conflicting name or invalid characters.\n" +
                    "Then try again. No changes were applied."
                );
        }

        if (Find<SharedParameterFileUnavailableException>(exception) != null)
            return operation == WorkflowOperation.Export
                ? (
                    "Shared Parameter File Unavailable",
                    "Visual® Lighting cannot start because Revit could not open or update the shared parameter file.\n"
                        + "In Manage > Shared Parameters, select or create a writable .txt file.\n"
                        + "Then try again."
                )
                : (
                    "Shared Parameter File Unavailable",
                    "Revit could not open or update the shared parameter file.\n"
                        + "In Manage > Shared Parameters, select or create a writable .txt file.\n"
                        + "Then try again. No changes were applied."
                );

        if (Find<RevitOperationUnavailableException>(exception) != null)
            return operation == WorkflowOperation.Export
                ? (
                    "Finish the Active Revit Operation",
                    "Revit cannot start the export while another operation is active.\n"
                        + "Finish or cancel the active edit mode and close any open Revit dialogs.\n"
                        + "Then try again."
                )
                : (
                    "Finish the Active Revit Operation",
                    "Revit cannot apply changes while another operation is active.\n"
                        + "Finish or cancel the active edit mode and close any open Revit dialogs.\n"
                        + "Then try again. No changes were applied."
                );

        var transactionFailure = Find<RevitTransactionFailureException>(exception);

        // The property pattern fails for a null result and for a transaction failure without
        // ownership trouble, so those cases fall through to null and get the Generic text.
        if (transactionFailure is { IsWorksharingOwnershipFailure: true })
            return operation == WorkflowOperation.Export
                ? (
                    "Required Revit Elements Are Not Editable",
                    "The selected view or other elements required for export are not editable.\n"
                        + "Ask the owner to relinquish them, select Reload Latest, then try again."
                )
                : (
                    "Required Revit Elements Are Not Editable",
                    "Some elements required by Visual® Lighting are owned by another user.\n"
                        + "Ask the owner to relinquish them, select Reload Latest, then try again.\n"
                        + "No changes were applied."
                );

        return null;
    }

    private static (string Title, string Message) AlreadyRunning(
        VisualLightingRunningState running
    )
    {
        // Only DesignerRunning blames another Revit session. Every other state gets the wording
        // about a previous session that closed unexpectedly.
        var cause = running == VisualLightingRunningState.DesignerRunning
            ? "Visual® Lighting is already open, possibly from another Revit session.\n"
            : "Visual® Lighting is already open, possibly from a previous session "
                + "closing unexpectedly.\n";

        return (
            AlreadyRunningTitle,
            $"{cause}Retry, or force start Visual® Lighting to try again."
        );
    }

    /// <summary>
    /// Only Export gets GenericExportTitle. Every other operation gets the apply-changes wording
    /// and the note that nothing was applied.
    /// </summary>
    private static (string Title, string Message) Generic(WorkflowOperation operation) =>
        operation == WorkflowOperation.Export
            ? (
                Title: GenericExportTitle,
                Message: "An unexpected error occurred while preparing the Revit project.\n"
                    + "Contact support for assistance."
            )
            : (
                Title: "Error Applying Changes",
                Message: "An unexpected error occurred while applying changes to the Revit project.\n"
                    + "Contact support for assistance.\n"
                    + "No changes were applied."
            );

    /// <summary>
    /// Depth-first search that returns the first exception assignable to TException, so subclasses
    /// match too, or null if none exists.
    /// </summary>
    private static TException? Find<TException>(Exception? exception)
        where TException : Exception
    {
        if (exception == null)
            return null;

        // The current exception is tested before its children, so an outer match is preferred over
        // a deeper one.
        if (exception is TException matched)
            return matched;

        if (exception is AggregateException aggregate)
        {
            // Flatten lifts exceptions out of nested AggregateExceptions, and each one is searched
            // recursively in order, including its own InnerException chain. The first hit is
            // returned.
            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                var found = Find<TException>(inner);

                if (found != null)
                    return found;
            }

            // An aggregate with no match ends the search here, because its InnerException is also
            // one of the flattened InnerExceptions already searched.
            return null;
        }

        // Follows the single inner-exception chain. The recursion ends when InnerException is
        // null.
        return Find<TException>(exception.InnerException);
    }
}
