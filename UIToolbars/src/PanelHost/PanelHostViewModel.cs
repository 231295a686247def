using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;

namespace UIToolbars.PanelHost;

/// <summary>
/// Shared ViewModel logic for left and right panel hosts covering
/// region-ready wiring, eager tab navigation and active-view tracking.
/// </summary>
public class PanelHostViewModel : BindableBase
{
    private IRegion? _region;
    private readonly string? _defaultNavigationTarget;
    private bool _initialized;

    /// <summary>Prism region name registered by this host.</summary>
    public string ContentRegionName { get; }

    /// <summary>Observable collection of tab definitions driving the host UI.</summary>
    public ObservableCollection<PanelTabDefinition> Tabs { get; }

    /// <summary>Navigates to the panel whose View type name is the parameter.</summary>
    public DelegateCommand<string> NavigateCommand { get; }

    /// <param name="contentRegionName">Prism region name.</param>
    /// <param name="tabs">Tab definitions to populate <see cref="Tabs"/>.</param>
    /// <param name="defaultNavigationTarget">Optional View type name to land on after eager navigation.
    /// When <c>null</c>, falls back to the first visible non-CmdProps tab.</param>
    protected PanelHostViewModel(
        string contentRegionName,
        IEnumerable<PanelTabDefinition> tabs,
        string? defaultNavigationTarget = null)
    {
        ContentRegionName = contentRegionName;
        Tabs = new ObservableCollection<PanelTabDefinition>(tabs);
        _defaultNavigationTarget = defaultNavigationTarget;
        NavigateCommand = new DelegateCommand<string>(NavigateTo);
    }

    /// <summary>
    /// Called by the region registration callback when this host's Prism content region is ready.
    /// </summary>
    public void OnRegionReady(IRegion region)
    {
        // Detach from any earlier region first, or a repeated ready callback would leave two
        // handlers updating the tab IsActive flags.
        if (_region is not null)
            _region.ActiveViews.CollectionChanged -= OnActiveViewsChanged;

        _region = region;
        _region.ActiveViews.CollectionChanged += OnActiveViewsChanged;
        // EagerNavigate runs on every ready call, but its _initialized guard means only the first
        // region gets pre-navigated and landed.
        EagerNavigate();
    }

    /// <summary>
    /// Pre-navigates all tabs so every panel is registered before any command opens,
    /// then lands on the default target.
    /// Guarded by <see cref="_initialized"/> — no-ops on subsequent calls.
    /// </summary>
    /// <remarks>Derived hosts may override to customise post-navigation landing.</remarks>
    protected virtual void EagerNavigate()
    {
        if (_initialized)
            return;

        // Tabs are requested in collection order, so the last tab's view stays active until the
        // landing navigation below runs.
        foreach (var tab in Tabs)
            _region?.RequestNavigate(tab.NavigationTarget);

        // An explicit default wins even if its tab is hidden. The fallback skips hidden and
        // CmdProps tabs. If no tab qualifies, the last pre-navigated view stays active.
        var defaultTarget = _defaultNavigationTarget
                            ?? Tabs.FirstOrDefault(t => t.IsVisible && !t.IsCmdPropsTab)?.NavigationTarget;

        if (defaultTarget is not null)
            NavigateTo(defaultTarget);

        _initialized = true;
    }

    /// <summary>Region navigation journal. Accessible to derived hosts.</summary>
    protected IRegionNavigationJournal? NavigationJournal =>
        _region?.NavigationService?.Journal;

    /// <summary>
    /// Navigates the host's region to the view matching <paramref name="target"/>.
    /// No-op if the target view is already active, to preserve scroll position and field edit state.
    /// </summary>
    protected void NavigateTo(string? target)
    {
        if (target is null)
            return;

        // Only the first active view is compared, ignoring case. So "layersview" matches a
        // LayersView already shown and no request is sent.
        if (_region?.ActiveViews.FirstOrDefault()?.GetType().Name.Equals(target, StringComparison.OrdinalIgnoreCase) == true)
            return;

        _region?.RequestNavigate(target);
    }

    private void OnActiveViewsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        var activeName = _region?.ActiveViews.FirstOrDefault()?.GetType().Name;
        // With no active view, the tab flags keep their previous values rather than being cleared.
        if (activeName is null)
            return;

        // A tab is active when the view class name equals its target or its target plus "View":
        // target "Layers" matches LayersView. Unlike NavigateTo, this comparison is
        // case-sensitive.
        foreach (var tab in Tabs)
            tab.IsActive = activeName == tab.NavigationTarget || activeName == $"{tab.NavigationTarget}View";
    }

    /// <summary>
    /// Class name of the View currently rendered in this host's Prism region,
    /// or <c>string.Empty</c> if the region hasn't been wired yet or shows no view.
    /// </summary>
    public string ActiveViewName =>
        _region?.ActiveViews.FirstOrDefault()?.GetType().Name ?? string.Empty;


}
