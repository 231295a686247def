/*
 * Supplies the error notice for a project whose Visual file version the add-in cannot open, with
 * the version string inserted into the message.
 */
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Builds document-level <see cref="InfoBarNotice"/> values.
/// </summary>
internal static class DocumentNotices
{
    public static InfoBarNotice UnsupportedVisualFileVersion(string version) =>
        new(
            InfoBarSeverity.Error,
            "Unsupported Visual File Version",
            $"This project was saved with Visual file version {version}, which this version of the add-in does not support. "
            + "Use a newer Visual Lighting add-in to open this project, or install the latest version.");
}
