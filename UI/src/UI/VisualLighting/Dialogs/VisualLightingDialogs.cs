using Wpf.Ui.Controls;

namespace UI.VisualLighting.Dialogs;

/// <summary>
/// The add-in's confirmation dialogs. Primary is always the action the dialog asks about; Close
/// always leaves things as they are.
/// </summary>
public static class VisualLightingDialogs
{
    /// <summary>Confirms ending the other Visual® Lighting session; unsaved work there is lost.</summary>
    public static ContentDialog EndOtherSession() => Create(
        "End Other Session?",
        "The other Visual® Lighting session will be closed.\nAny unsaved work in it will be lost.",
        primary: "End Other Session",
        close: "Cancel");

    /// <summary>A sign-in is still open in the browser; Primary cancels it.</summary>
    public static ContentDialog AuthInProgress() => Create(
        "Sign-in In Progress",
        "A Visual® sign-in is still in progress in your browser.\nCancel the sign-in?",
        primary: "Cancel Sign-in",
        close: "Keep Waiting");

    /// <summary>An export is running; Primary cancels it and ends the session.</summary>
    public static ContentDialog ExportInProgress() => Create(
        "Export In Progress",
        "Revit is still sending the project to Visual® Lighting.\nCancel the export and close the session?",
        primary: "Cancel Export",
        close: "Continue");

    /// <summary>Changes from Visual® Lighting are not applied yet: Primary applies, Secondary discards.</summary>
    public static ContentDialog PendingChangesUnapplied() => Create(
        "Apply Changes?",
        "Your Visual® Lighting changes have not been applied to Revit yet.",
        primary: "Apply and Close",
        close: "Cancel",
        secondary: "Discard");

    /// <summary>
    /// Visual® Lighting runs without a design to bring back; with a saved designer document
    /// Primary keeps it for later, otherwise Primary discards the session.
    /// </summary>
    public static ContentDialog VlRunningNoDoc(bool hasSavedDesignerDocument) => Create(
        "Close Visual® Lighting?",
        hasSavedDesignerDocument
            ? "Visual® Lighting is still open. Your saved design is kept and can be opened again later."
            : "Visual® Lighting is still open and has no changes to bring back to Revit.",
        primary: hasSavedDesignerDocument ? "Close and Keep Design" : "Close Session",
        close: "Cancel");

    private static ContentDialog Create(string title, string content, string primary, string close, string? secondary = null)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = ContentDialogButton.Close,
            IsSecondaryButtonEnabled = secondary is not null
        };

        if (secondary is not null)
            dialog.SecondaryButtonText = secondary;

        return dialog;
    }
}
