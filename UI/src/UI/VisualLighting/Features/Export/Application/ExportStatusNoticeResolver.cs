/*
 * Picks the one status banner, if any, for the export screen from whether a Revit project is open,
 * the UI state, sign-in status and any surfaced failure. Checks run in a fixed priority: a closed
 * project comes first, then an unsupported file version, then the notice for the state. A null
 * result means no banner is shown.
 */
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Notices;
using VisualRevitAddin.Core.Visual;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Export.Application;

internal static class ExportStatusNoticeResolver
{
    public static InfoBarNotice? Resolve(
        bool isRevitProjectAvailable,
        UIState state,
        bool isSignedIn,
        string? licenseVerificationDetail,
        WorkflowFailure? surfacedFailure,
        IReadOnlyList<InfoBarAction>? failureActions = null,
        string? unsupportedVisualFileVersion = null)
    {
        // Checked first, so a closed project hides every other notice, including state errors.
        if (!isRevitProjectAvailable)
        {
            return new InfoBarNotice(
                InfoBarSeverity.Warning,
                "Revit Project Closed",
                "The active Revit project was closed. Open or activate a Revit project to continue exporting to Visual® Lighting.");
        }

        // Blank or whitespace-only version text counts as absent and falls through to the state
        // checks.
        if (!string.IsNullOrWhiteSpace(unsupportedVisualFileVersion))
            return DocumentNotices.UnsupportedVisualFileVersion(unsupportedVisualFileVersion);

        // States not listed yield null, and so does WaitingForAuth once the user is signed in. The
        // when guard on the last arm covers both error states, so either one gets null without a
        // surfaced failure. TrimEnd removes trailing whitespace left by the appended detail.
        return state switch
        {
            UIState.WaitingForAuth when !isSignedIn
                => new InfoBarNotice(
                    InfoBarSeverity.Informational,
                    "Sign-In Required",
                    "Continue in your browser to sign in to Visual® Lighting."),
            UIState.AuthErrorConnection
                => new InfoBarNotice(
                    InfoBarSeverity.Error,
                    "License Verification Failed",
                    string.IsNullOrEmpty(licenseVerificationDetail)
                        ? "Unable to verify your Visual® Lighting license."
                        : $"Unable to verify your Visual® Lighting license. {licenseVerificationDetail}".TrimEnd()),
            UIState.ErrorRecoverable
                => new InfoBarNotice(
                    InfoBarSeverity.Warning,
                    "Visual® Lighting Closed Unexpectedly",
                    "An error occurred while Visual® Lighting was running. Click Recover to restore from the last autosave."),
            UIState.ErrorUnrecoverable
                => new InfoBarNotice(
                    InfoBarSeverity.Error,
                    "Visual® Lighting Closed Unexpectedly",
                    "No recovery data is available. Any unsaved changes have been lost. Reopen Visual® Lighting to start again.",
                    IsClosable: false),
            UIState.ErrorGeneral or UIState.ErrorWhileImporting when surfacedFailure is not null
                => InfoBarNotice.FromFailure(surfacedFailure, failureActions),
            _ => null
        };
    }
}
