using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Revit.Utilities.Revit
{
    // Collects error-severity failure messages from a Revit API call.
    internal sealed class RevitFailureCapture
    {
        private readonly List<string> _errorDescriptions = new List<string>();

        public IReadOnlyList<string> ErrorDescriptions => _errorDescriptions;

        // True when any captured failure is one of Revit's worksharing ownership /
        // edit-permission failures — a rejected document modification that another
        // user's element lock (or a foreign workset) caused.
        public bool IsWorksharingOwnershipFailure { get; private set; }

        public void Add(FailureMessageAccessor failure)
        {
            // Warnings and nulls are dropped before any check, so a warning with an ownership id
            // never sets the flag.
            if (failure == null || failure.GetSeverity() != FailureSeverity.Error) return;

            var text = failure.GetDescriptionText();
            // A blank description is skipped, but the ownership check below still runs.
            if (!string.IsNullOrWhiteSpace(text)) _errorDescriptions.Add(text);

            var id = failure.GetFailureDefinitionId();
            // The flag only goes from false to true, so one ownership failure keeps it set for
            // this instance.
            if (IsWorksharingOwnership(id)) IsWorksharingOwnershipFailure = true;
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
}
