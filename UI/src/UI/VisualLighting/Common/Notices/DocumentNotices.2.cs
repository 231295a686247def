/*
 * Builds the Error notice shown when a project was saved with a Visual file version the add-in
 * cannot open.
 */
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Common.Notices;

/// <summary>
/// Notice constructors for the open-document lifecycle messaging.
/// </summary>
internal static class DocumentNotices
{
	/// <summary>
	/// The version text is placed verbatim into the description, and a notice is always returned.
	/// </summary>
	public static InfoBarNotice? UnsupportedVisualFileVersion(string version) =>
		new(InfoBarSeverity.Error, "Unsupported Visual File Version",
			$"This project was saved with Visual file version {version}, which this version of the add-in does " +
			"not support. Use a newer Visual Lighting add-in to open this project, or install the latest version.",
			false, null);
}
