/*
 * Carries the severity, title, message, closability and optional actions of an info bar notice,
 * and turns workflow failures and import warnings into notices. Failures always become closable
 * errors that carry any supplied actions. Import warnings become closable warnings, and several
 * warnings are merged into one notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Warp.Import;
using UI.VisualLighting.Common.Failures;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Human-facing notice data shown in an info bar.
/// </summary>
public sealed record InfoBarNotice(
    InfoBarSeverity Severity,
    string Title,
    string Message,
    bool IsClosable = false,
    IReadOnlyList<InfoBarAction>? Actions = null)
{
    internal static InfoBarNotice FromFailure(
        WorkflowFailure failure,
        IReadOnlyList<InfoBarAction>? actions = null)
    {
        // A null failure throws here rather than producing a notice with a null title and message.
        if (failure is null)
            throw new ArgumentNullException(nameof(failure));

        return new InfoBarNotice(
            InfoBarSeverity.Error,
            failure.Title,
            failure.Message,
            IsClosable: true,
            Actions: actions);
    }

    internal static InfoBarNotice? FromImportWarnings(IReadOnlyList<ImportWarning> warnings)
    {
        // An empty list yields null, so the caller has no bar to show.
        if (warnings.Count == 0)
            return null;

        if (warnings.Count == 1)
            return FromImportWarning(warnings[0]);

        // Two warnings, such as MaterialOverridesNotApplied and ScheduleNotCreated, give two
        // "Title: Message" blocks separated by a blank line under one shared title.
        var combined = string.Join("\n\n", warnings.Select(warning =>
        {
            var item = FromImportWarning(warning);
            return $"{item.Title}: {item.Message}";
        }));

        return new InfoBarNotice(
            InfoBarSeverity.Warning,
            "Some Import Items Were Skipped",
            combined,
            IsClosable: true);
    }

    /// <summary>
    /// Any warning value other than the two handled here throws, including while the combined list
    /// is being joined.
    /// </summary>
    private static InfoBarNotice FromImportWarning(ImportWarning warning) =>
        warning switch
        {
            ImportWarning.MaterialOverridesNotApplied => new InfoBarNotice(
                InfoBarSeverity.Warning,
                "Material Overrides Not Applied",
                "Material reflectance and transmittance overrides could not be applied.\n"
                + "Luminaires and other changes were applied successfully.",
                IsClosable: true),
            ImportWarning.ScheduleNotCreated => new InfoBarNotice(
                InfoBarSeverity.Warning,
                "Schedule Not Created",
                "The lighting schedule could not be created and was skipped.\n"
                + "Luminaires and other changes were applied successfully.",
                IsClosable: true),
            _ => throw new ArgumentOutOfRangeException(nameof(warning), warning, null),
        };

}
