/*
 * Manages which tabs of the left dock panel are shown and which one is active, driven by four
 * event-aggregator subscriptions. The command-properties and command-status subscriptions are
 * filtered through the supplied predicate, which is called again on every event. The two audit
 * subscriptions are not filtered. The tab flagged as the command-properties tab is shown and
 * navigated to when properties arrive. It is hidden when a command completes, and the view then
 * steps back through the navigation journal past it. The audit-badge tab's visibility and badge
 * text follow the audit totals.
 */
using Prism.Events;
using Prism.Regions;
using UICore.Events;
using DomainLogic.DesignCommands.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UIToolbars.PanelHost
{
    /// <summary>
    /// ViewModel for the Left Dock Panel Host.
    /// Owns command properties / audit navigation via event aggregator.
    /// </summary>
    public class LeftPanelHostViewModel : PanelHostViewModel
    {
        private readonly Func<bool> _shouldHandle;

        public LeftPanelHostViewModel(
            IEventAggregator eventAggregator,
            string contentRegionName,
            IEnumerable<PanelTabDefinition> tabs,
            Func<bool> shouldHandle,
            string defaultNavigationTarget = null)
            : base(contentRegionName, tabs, defaultNavigationTarget)
        {
            // The predicate is kept and called inside each filter lambda rather than evaluated
            // once, so its answer can change over the host's lifetime.
            _shouldHandle = shouldHandle;

            eventAggregator.GetEvent<CommandPropertiesEvent>()
                .Subscribe(OnCommandProperties, _ => _shouldHandle());

            eventAggregator.GetEvent<DrawingCommandStatusEvent>()
                .Subscribe(OnCommandStatus, _ => _shouldHandle());

            eventAggregator.GetEvent<AuditTotalCountEvent>()
                .Subscribe(OnAuditChanged);
            
            eventAggregator.GetEvent<AuditVisibileEvent>()
                .Subscribe(OnAuditVisibleChanged);
        }

        private void OnCommandProperties(DomainLogic.DesignCommands.Properties.BaseCmdProperties properties)
        {
            var propTab = Tabs.FirstOrDefault(t => t.IsCmdPropsTab);
            if (propTab == null) return;

            // A null properties payload leaves the tab's visibility and the current navigation
            // unchanged.
            if (properties != null)
            {
                propTab.IsVisible = true;
                NavigateTo(propTab.NavigationTarget);
            }
        }

        private void OnCommandStatus(DrawingCommandStatus state)
        {
            // Only a completed command triggers hiding; if the tab is already hidden, the journal
            // is left alone.
            if (!state.Complete) return;

            var propTab = Tabs.FirstOrDefault(t => t.IsCmdPropsTab);
            if (propTab == null) return;
            if (!propTab.IsVisible) return;

            // Command done — hide the properties tab
            propTab.IsVisible = false;

            // If we were on the props tab, navigate to default
            var journal = NavigationJournal;
            if (journal != null && journal.CanGoBack)
            {
                // The loop skips every consecutive properties entry. For example, a journal of
                // Layers, Props, Props with Props current goes back twice and lands on Layers. The
                // comparison is case-insensitive on the raw URI string.
                while (journal.CanGoBack &&
                       string.Equals(journal.CurrentEntry?.Uri?.OriginalString,
                                     propTab.NavigationTarget,
                                     System.StringComparison.OrdinalIgnoreCase))
                {
                    journal.GoBack();
                }

                // This is still true only when the oldest reachable entry is itself the properties
                // target. In that case the history is cleared and the first visible non-properties
                // tab becomes the starting point.
                if (string.Equals(journal.CurrentEntry?.Uri?.OriginalString,
                                  propTab.NavigationTarget,
                                  System.StringComparison.OrdinalIgnoreCase))
                {
                    // Couldn't go back — just navigate to first visible tab
                    journal.Clear();
                    var firstTab = Tabs.FirstOrDefault(t => t.IsVisible && !t.IsCmdPropsTab);
                    if (firstTab != null)
                        NavigateTo(firstTab.NavigationTarget);
                }
            }
            else
            {
                // With no back history, the first visible non-properties tab is chosen. If there
                // is none, nothing is navigated.
                var firstTab = Tabs.FirstOrDefault(t => t.IsVisible && !t.IsCmdPropsTab);
                if (firstTab != null)
                    NavigateTo(firstTab.NavigationTarget);
            }
        }

        private void OnAuditChanged(AuditTotalCountData data)
        {
            var auditTab = Tabs.FirstOrDefault(t => t.ReceivesAuditBadge);
            if (auditTab == null) return;

            // A total of zero hides the tab and clears its badge. Any positive total shows the tab
            // with text from GetAuditText.
            auditTab.IsVisible = data.TotalCount > 0;
            auditTab.BadgeText = data.TotalCount > 0 ? GetAuditText(data) : null;
        }

        private void OnAuditVisibleChanged(bool open)
        {
            // Only closing the audit view matters. If the audit tab was active, the first visible
            // tab that isn't the audit tab takes its place.
            if (open) return;

            var auditTab = Tabs.FirstOrDefault(t => t.ReceivesAuditBadge);
            if (auditTab?.IsActive == true)
            {
                var firstTab = Tabs.FirstOrDefault(t => t.IsVisible && !t.ReceivesAuditBadge);
                if (firstTab != null)
                    NavigateTo(firstTab.NavigationTarget);
            }
        }

        private static string GetAuditText(AuditTotalCountData data)
        {
            int count = data.ErrorsCount + data.WarningsCount;
            // Errors and warnings are summed, e.g. 2 errors and 3 warnings give "Audit (5)". A
            // positive total with neither errors nor warnings gives plain "Audit".
            return count > 0 ? $"Audit ({count})" : "Audit";
        }
    }
}
