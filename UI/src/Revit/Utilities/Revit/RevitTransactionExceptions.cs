/*
 * Defines typed exceptions for Revit edit failures, a guard that refuses to start a transaction
 * while the document is already modifiable, and a collector for error-severity failure messages.
 * RevitFailureCapture accumulates error descriptions and a worksharing-ownership flag, which line
 * up with the arguments of RevitTransactionFailureException's constructor.
 */
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit;

public sealed class RevitOperationUnavailableException(string operation, Exception? innerException = null)
    : InvalidOperationException($"Revit cannot start '{operation}' while another edit or failure operation is active.", innerException)
{
    public string Operation { get; } = operation;
}

public sealed class RevitTransactionFailureException : InvalidOperationException
{
    public RevitTransactionFailureException(
        string transactionName,
        IReadOnlyList<string> failureDescriptions,
        bool isWorksharingOwnershipFailure)
        : base(BuildMessage(transactionName, failureDescriptions))
    {
        TransactionName = transactionName;
        // Null descriptions become an empty list so readers never need a null check; BuildMessage
        // handles the same null case separately, giving its generic text.
        FailureDescriptions = failureDescriptions ?? [];
        IsWorksharingOwnershipFailure = isWorksharingOwnershipFailure;
    }

    public string TransactionName { get; }
    public IReadOnlyList<string> FailureDescriptions { get; }
    public bool IsWorksharingOwnershipFailure { get; }

    private static string BuildMessage(string transactionName, IReadOnlyList<string> descriptions)
    {
        // For example, ["Wall overlaps", "Room not enclosed"] for "Move" gives "Transaction 'Move'
        // failed: Wall overlaps | Room not enclosed".
        var detail = descriptions == null || descriptions.Count == 0
            ? "Revit rejected the transaction."
            : string.Join(" | ", descriptions);

        return $"Transaction '{transactionName}' failed: {detail}";
    }
}

public static class RevitDocumentMutationGuard
{
    public static void EnsureCanStartTransaction(Document document, string operation)
    {
        ArgumentNullException.ThrowIfNull(document);
        // IsModifiable is true while an edit is already open, so starting another would fail; this
        // throws the typed exception first, carrying the operation name.
        if (document.IsModifiable)
        {
            throw new RevitOperationUnavailableException(operation);
        }
    }
}

internal sealed class RevitFailureCapture
{
    private readonly List<string> _errorDescriptions = [];

    public IReadOnlyList<string> ErrorDescriptions => _errorDescriptions;
    public bool IsWorksharingOwnershipFailure { get; private set; }

    public void Add(FailureMessageAccessor failure)
    {
        // Null messages and every non-error severity, such as warnings, are ignored.
        if (failure == null || failure.GetSeverity() != FailureSeverity.Error)
        {
            return;
        }

        var description = failure.GetDescriptionText();
        if (!string.IsNullOrWhiteSpace(description))
        {
            _errorDescriptions.Add(description);
        }

        var id = failure.GetFailureDefinitionId();
        // The flag only ever turns on: once any captured error matches an ownership id, later
        // messages cannot clear it.
        IsWorksharingOwnershipFailure |= IsWorksharingOwnership(id);
    }

    private static bool IsWorksharingOwnership(FailureDefinitionId id)
    {
        return id == BuiltInFailures.EditingFailures.OwnedByOther
            || id == BuiltInFailures.EditingFailures.HaveNoPermissionToEdit
            || id == BuiltInFailures.EditingFailures.CannotCheckoutWorksets
            || id == BuiltInFailures.EditingFailures.CannotBorrowBusyContention
            || id == BuiltInFailures.EditingFailures.UnableToMakeSourceWorksetEditable
            || id == BuiltInFailures.EditingFailures.ReloadBeforeMakeEditable;
    }
}
