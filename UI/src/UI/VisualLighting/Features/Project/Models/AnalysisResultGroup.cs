/*
 * Holds one batch of analysis result items under a header text, tagged with a session key, with
 * flags for whether the header and a preceding separator are shown.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed class AnalysisResultGroup : ObservableObject
    {
        public string SessionKey { get; set; } = "";
        public string HeaderText { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array, so bindings never see null.
        /// </summary>
        public IReadOnlyList<AnalysisResultItem> Items { get; set; } = System.Array.Empty<AnalysisResultItem>();
        public bool ShowSeparator { get; set; }
        /// <summary>
        /// These are plain auto-properties, so changing them after binding raises no change
        /// notification.
        /// </summary>
        public bool ShowHeader { get; set; } = true;
    }
}
