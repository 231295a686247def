/*
 * Holds one analysis result row as an observable view-model, tagged with the calculation session
 * it belongs to. The toolkit's source generators turn the two attributed fields into
 * change-notifying properties. Changing the out-of-bounds lock also refreshes the two status
 * properties computed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using ToolkitRelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;

namespace UI.VisualLighting.Features.Project.Models
{
    public sealed partial class AnalysisResultItem : ObservableObject
    {
        /// <summary>
        /// Both status values come from the lock flag, so the label is empty exactly when HasStatus
        /// is false.
        /// </summary>
        public bool HasStatus => IsLockedOutOfBounds;
        public string StatusLabel => IsLockedOutOfBounds ? "Out of Bounds" : string.Empty;

        // Header shown when the user hovers the dot separators between sessions.
        public string SessionSeparatorToolTip =>
            FormatSessionLabel(SessionAppliedAtUtc) + ".";

        // Friendly timestamp label for a calculation session.
        internal static string FormatSessionLabel(DateTime? sessionAppliedAtUtc)
        {
            // A missing timestamp gets a generic label instead of a date.
            if (!sessionAppliedAtUtc.HasValue) return "Previous calculations";
            // The UTC value is converted to local time and shown as full month name, day, year,
            // and 12-hour time with AM/PM.
            return $"Calculated {sessionAppliedAtUtc.Value.ToLocalTime():MMMM d, yyyy · h:mm tt}";
        }

        public AnalysisResultItem(
            Guid calcGridGuid, string name,
            string summaryText, bool hasResults, bool hasMatch, IRelayCommand clickCommand,
            string sessionKey, DateTime? sessionAppliedAtUtc, int sessionOrder,
            bool isLockedOutOfBounds = false)
        {
            CalcGridGuid = calcGridGuid;
            Name = name;
            SummaryText = summaryText;
            HasResults = hasResults;
            HasMatch = hasMatch;
            ClickCommand = clickCommand;
            // A null, empty or whitespace key becomes "legacy", so all such items end up with the
            // same session key.
            SessionKey = string.IsNullOrWhiteSpace(sessionKey) ? "legacy" : sessionKey;
            SessionAppliedAtUtc = sessionAppliedAtUtc;
            SessionOrder = sessionOrder;
            // The backing field is written directly, so construction raises no property-changed
            // events.
            _isLockedOutOfBounds = isLockedOutOfBounds;
        }

        /// <summary>
        /// The generated setter also notifies StatusLabel and HasStatus, because neither has its
        /// own backing field to raise events.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusLabel))]
        [NotifyPropertyChangedFor(nameof(HasStatus))]
        private bool _isLockedOutOfBounds;

        [ObservableProperty]
        private bool _isSelected;
    };
}
