using Prism.Mvvm;
using Prism.Regions;

namespace UICore;

/// <summary>
/// Base of the view models shown in a region: keeps the region manager, names the region the view
/// lives in (Main unless the view model sets another) and steps back through that region's journal.
/// </summary>
public abstract class BindableNaviableBase : BindableBase, INavigationAware
{
    protected readonly IRegionManager regionManager;

    protected BindableNaviableBase(IRegionManager regionManager)
    {
        this.regionManager = regionManager;
    }

    public IRegionManager RegionManager => regionManager;

    /// <summary>Region whose journal NavigateBack steps through.</summary>
    public string NavigationRegion { get; set; } = "Main";

    /// <summary>View NavigateBack shows when the region's journal has nothing to go back to.</summary>
    public string NavigationDefault { get; set; }

    public virtual void OnNavigatedTo(NavigationContext navigationContext) { }

    public virtual bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public virtual void OnNavigatedFrom(NavigationContext navigationContext) { }

    /// <summary>
    /// Goes back to the previous view of the navigation region, when there is one; else to the
    /// NavigationDefault view, when one is named.
    /// </summary>
    protected void NavigateBack()
    {
        if (regionManager == null || !regionManager.Regions.ContainsRegionWithName(NavigationRegion)) return;
        var journal = regionManager.Regions[NavigationRegion].NavigationService?.Journal;
        if (journal != null && journal.CanGoBack)
            journal.GoBack();
        else if (!string.IsNullOrEmpty(NavigationDefault))
            regionManager.RequestNavigate(NavigationRegion, NavigationDefault);
    }
}
