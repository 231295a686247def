using System.Collections.Generic;

namespace UIToolbars.PanelHost;

/// <summary>
/// Right panel host ViewModel.
/// All behavior is inherited from <see cref="PanelHostViewModel"/>.
/// </summary>
public class RightPanelHostViewModel : PanelHostViewModel
{
    /// <inheritdoc/>
    public RightPanelHostViewModel(
        string contentRegionName,
        IEnumerable<PanelTabDefinition> tabs,
        string? defaultNavigationTarget = null)
        : base(contentRegionName, tabs, defaultNavigationTarget) { }
}
