// Stand-in for Prism's regions and navigation (Prism.Regions): a region is made when an element gets
// RegionManager.RegionName; a ContentControl shows its one active view, an ItemsControl shows all views.
// RequestNavigate finds the view by name in the region (or makes it from the container), calls
// INavigationAware on the old and new view and view model, records the journal, and drops views whose
// IRegionMemberLifetime.KeepAlive is false once they are left.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Prism.Common;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions;

public class NavigationParameters : ParametersBase
{
    public NavigationParameters() { }
    public NavigationParameters(string query) : base(query) { }
}

public class NavigationContext
{
    public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters parameters = null)
    {
        NavigationService = navigationService;
        Uri = uri;
        // Parameters given by the caller replace the query here, and a relative target's query is
        // never read, so "ViewA?id=1" gives empty parameters. Prism parses the query of relative
        // targets too and merges any parameters given into it.
        Parameters = parameters ?? new NavigationParameters(uri != null && uri.IsAbsoluteUri ? uri.Query : null);
    }
    public IRegionNavigationService NavigationService { get; }
    public Uri Uri { get; }
    public NavigationParameters Parameters { get; }
}

public class NavigationResult
{
    public NavigationResult(NavigationContext context, bool? result) { Context = context; Result = result; }
    public NavigationResult(NavigationContext context, Exception error) { Context = context; Error = error; Result = false; }
    public NavigationContext Context { get; }
    public bool? Result { get; }
    public Exception Error { get; }
}

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);
    bool IsNavigationTarget(NavigationContext navigationContext);
    void OnNavigatedFrom(NavigationContext navigationContext);
}

public interface IRegionMemberLifetime
{
    bool KeepAlive { get; }
}

public interface IRegionNavigationJournalEntry
{
    Uri Uri { get; }
    NavigationParameters Parameters { get; }
}

public class RegionNavigationJournalEntry : IRegionNavigationJournalEntry
{
    public Uri Uri { get; init; }
    public NavigationParameters Parameters { get; init; }
}

public interface IRegionNavigationJournal
{
    bool CanGoBack { get; }
    bool CanGoForward { get; }
    IRegionNavigationJournalEntry CurrentEntry { get; }
    void GoBack();
    void GoForward();
    void Clear();
    void RecordNavigation(IRegionNavigationJournalEntry entry, bool persistInHistory);
}

public class RegionNavigationJournal : IRegionNavigationJournal
{
    private readonly Stack<IRegionNavigationJournalEntry> back = new();
    private readonly Stack<IRegionNavigationJournalEntry> forward = new();
    private bool replaying;

    public IRegionNavigationService NavigationTarget { get; set; }
    public IRegionNavigationJournalEntry CurrentEntry { get; private set; }
    public bool CanGoBack => back.Count > 0;
    public bool CanGoForward => forward.Count > 0;

    public void GoBack()
    {
        if (!CanGoBack) return;
        var entry = back.Peek();
        Replay(entry, ok =>
        {
            if (!ok) return;
            if (CurrentEntry != null) forward.Push(CurrentEntry);
            back.Pop();
            CurrentEntry = entry;
        });
    }

    public void GoForward()
    {
        if (!CanGoForward) return;
        var entry = forward.Peek();
        Replay(entry, ok =>
        {
            if (!ok) return;
            if (CurrentEntry != null) back.Push(CurrentEntry);
            forward.Pop();
            CurrentEntry = entry;
        });
    }

    private void Replay(IRegionNavigationJournalEntry entry, Action<bool> done)
    {
        replaying = true;
        try
        {
            NavigationTarget.RequestNavigate(entry.Uri, r => done(r.Result == true), entry.Parameters);
        }
        finally
        {
            replaying = false;
        }
    }

    public void RecordNavigation(IRegionNavigationJournalEntry entry, bool persistInHistory)
    {
        if (replaying) return;
        if (CurrentEntry != null && persistInHistory) back.Push(CurrentEntry);
        forward.Clear();
        CurrentEntry = entry;
    }

    public void Clear()
    {
        CurrentEntry = null;
        back.Clear();
        forward.Clear();
    }
}

public interface IRegionNavigationService
{
    IRegion Region { get; }
    IRegionNavigationJournal Journal { get; }
    void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
}

public interface IRegion
{
    string Name { get; }
    ObservableCollection<object> Views { get; }
    ObservableCollection<object> ActiveViews { get; }
    IRegionManager RegionManager { get; set; }
    IRegionNavigationService NavigationService { get; }
    IRegionManager Add(object view);
    IRegionManager Add(object view, string viewName);
    void Remove(object view);
    void RemoveAll();
    void Activate(object view);
    void Deactivate(object view);
    object GetView(string viewName);
    void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
}

public interface IRegionCollection : IEnumerable<IRegion>
{
    IRegion this[string regionName] { get; }
    void Add(IRegion region);
    bool Remove(string regionName);
    bool ContainsRegionWithName(string regionName);
}

public interface IRegionManager
{
    IRegionCollection Regions { get; }
    IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
    void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);
}

public static class NavigationExtensions
{
    private static Uri ToUri(string target) => new(target, UriKind.RelativeOrAbsolute);

    public static void RequestNavigate(this IRegion region, string target) => region.RequestNavigate(ToUri(target), null, null);
    public static void RequestNavigate(this IRegion region, string target, Action<NavigationResult> callback) => region.RequestNavigate(ToUri(target), callback, null);
    public static void RequestNavigate(this IRegion region, string target, NavigationParameters parameters) => region.RequestNavigate(ToUri(target), null, parameters);
    public static void RequestNavigate(this IRegion region, Uri target) => region.RequestNavigate(target, null, null);

    public static void RequestNavigate(this IRegionManager manager, string regionName, string target) => manager.RequestNavigate(regionName, ToUri(target), null, null);
    public static void RequestNavigate(this IRegionManager manager, string regionName, string target, Action<NavigationResult> callback) => manager.RequestNavigate(regionName, ToUri(target), callback, null);
    public static void RequestNavigate(this IRegionManager manager, string regionName, string target, NavigationParameters parameters) => manager.RequestNavigate(regionName, ToUri(target), null, parameters);
    public static void RequestNavigate(this IRegionManager manager, string regionName, Uri target) => manager.RequestNavigate(regionName, target, null, null);
}

public static class RegionNavigationRegistryExtensions
{
    /// <summary>Registers the view for navigation under a name (its type name by default) and maps its view model.</summary>
    public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
    {
        ViewModelLocationProvider.Register<TView, TViewModel>();
        return registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
    }

    public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
        => registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
}

public class RegionNavigationService : IRegionNavigationService
{
    private readonly IContainerProvider container;

    public RegionNavigationService(IRegion region, IContainerProvider container)
    {
        Region = region;
        this.container = container;
        Journal = new RegionNavigationJournal { NavigationTarget = this };
    }

    public IRegion Region { get; }
    public IRegionNavigationJournal Journal { get; }

    private static string TargetName(Uri uri)
    {
        var s = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
        var q = s.IndexOf('?');
        if (q >= 0) s = s.Substring(0, q);
        return s.Trim('/');
    }

    private static void Notify(object view, Action<INavigationAware> action)
    {
        if (view is INavigationAware v) action(v);
        if (view is FrameworkElement fe && fe.DataContext is INavigationAware vm && !ReferenceEquals(vm, view)) action(vm);
    }

    private static bool IsTarget(object view, NavigationContext context)
    {
        if (view is INavigationAware v) return v.IsNavigationTarget(context);
        if (view is FrameworkElement fe && fe.DataContext is INavigationAware vm) return vm.IsNavigationTarget(context);
        return true;
    }

    private static bool KeepAlive(object view)
    {
        if (view is IRegionMemberLifetime v && !v.KeepAlive) return false;
        if (view is FrameworkElement fe && fe.DataContext is IRegionMemberLifetime vm && !vm.KeepAlive) return false;
        return true;
    }

    public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
    {
        var context = new NavigationContext(this, target, navigationParameters);
        try
        {
            var name = TargetName(target);
            // Only the first view whose type name matches is asked through IsNavigationTarget, and
            // a refusal makes a new view. Prism asks each matching view in turn and reuses the
            // first one that accepts.
            var view = Region.Views.FirstOrDefault(v => v.GetType().Name == name || v.GetType().FullName == name) is { } candidate && IsTarget(candidate, context)
                ? candidate
                : null;
            if (view == null)
            {
                view = container is ServiceCollectionContainerExtension ext && ext.GetNamedType(name) is { } t
                    ? container.Resolve(t)
                    : container.Resolve(typeof(object), name);
                if (view is FrameworkElement fe && fe.DataContext == null && ViewModelLocationProvider.GetViewModelType(view.GetType()) is { } vmType)
                    fe.DataContext = container.Resolve(vmType);
                Region.Add(view);
            }

            var left = Region.ActiveViews.Where(v => !ReferenceEquals(v, view)).ToList();
            foreach (var old in left) Notify(old, n => n.OnNavigatedFrom(context));

            Region.Activate(view);

            foreach (var old in left)
                if (!KeepAlive(old)) Region.Remove(old);

            Journal.RecordNavigation(new RegionNavigationJournalEntry { Uri = target, Parameters = context.Parameters }, true);
            Notify(view, n => n.OnNavigatedTo(context));
            navigationCallback?.Invoke(new NavigationResult(context, true));
        }
        catch (Exception ex)
        {
            if (navigationCallback == null) throw;
            navigationCallback(new NavigationResult(context, ex));
        }
    }
}

/// <summary>A region: its views, the active ones, and the element showing them.</summary>
public class Region : IRegion
{
    private readonly Dictionary<object, string> viewNames = new();
    private readonly bool singleActive;

    public Region(string name, bool singleActive, IContainerProvider container)
    {
        Name = name;
        this.singleActive = singleActive;
        NavigationService = new RegionNavigationService(this, container);
    }

    public string Name { get; }
    public ObservableCollection<object> Views { get; } = new();
    public ObservableCollection<object> ActiveViews { get; } = new();
    public IRegionManager RegionManager { get; set; }
    public IRegionNavigationService NavigationService { get; }

    public IRegionManager Add(object view) => Add(view, null);

    public IRegionManager Add(object view, string viewName)
    {
        if (Views.Contains(view)) throw new InvalidOperationException("The view is already in the region.");
        // A second view under a name already in use is stored here without complaint. Prism throws
        // InvalidOperationException for a duplicate view name, and ArgumentException for a null or
        // empty name in this overload.
        if (viewName != null) viewNames[view] = viewName;
        if (view is DependencyObject d && RegionManager != null && Regions.RegionManager.GetRegionManager(d) == null)
            Regions.RegionManager.SetRegionManager(d, RegionManager);
        Views.Add(view);
        // Prism activates a view added to a region that shows all of its views, and the first view of a
        // content region.
        if (!singleActive || ActiveViews.Count == 0) Activate(view);
        return RegionManager;
    }

    public void Remove(object view)
    {
        // A view not in the region is ignored here. Prism's Remove throws ArgumentException for a
        // view the region does not contain.
        Deactivate(view);
        Views.Remove(view);
        viewNames.Remove(view);
    }

    public void RemoveAll()
    {
        foreach (var v in Views.ToList()) Remove(v);
    }

    public void Activate(object view)
    {
        if (!Views.Contains(view)) throw new ArgumentException("The view is not in the region.");
        if (ActiveViews.Contains(view)) return;
        if (singleActive)
            foreach (var other in ActiveViews.ToList()) ActiveViews.Remove(other);
        ActiveViews.Add(view);
    }

    /// <summary>
    /// This also removes views from a region that shows all of its views. Prism's all-active region
    /// throws InvalidOperationException on Deactivate.
    /// </summary>
    public void Deactivate(object view) => ActiveViews.Remove(view);

    public object GetView(string viewName) => viewNames.FirstOrDefault(p => p.Value == viewName).Key;

    public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        => NavigationService.RequestNavigate(target, navigationCallback, navigationParameters);
}

public class RegionCollection : IRegionCollection
{
    private readonly Dictionary<string, IRegion> regions = new();
    private readonly IRegionManager owner;

    public RegionCollection(IRegionManager owner) { this.owner = owner; }

    public IRegion this[string regionName] => regions.TryGetValue(regionName, out var r)
        ? r
        : throw new KeyNotFoundException($"The region manager does not contain the {regionName} region.");

    public void Add(IRegion region)
    {
        if (regions.ContainsKey(region.Name)) throw new ArgumentException($"Region with name '{region.Name}' already registered.");
        regions[region.Name] = region;
        region.RegionManager = owner;
    }

    public bool Remove(string regionName) => regions.Remove(regionName);
    public bool ContainsRegionWithName(string regionName) => regions.ContainsKey(regionName);
    public IEnumerator<IRegion> GetEnumerator() => regions.Values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class RegionManager : IRegionManager
{
    private readonly IContainerProvider container;
    private readonly Dictionary<string, List<Type>> pendingViews = new();

    public RegionManager(IContainerProvider container)
    {
        this.container = container;
        Regions = new RegionCollection(this);
    }

    public IRegionCollection Regions { get; }

    public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
    {
        if (Regions.ContainsRegionWithName(regionName))
            Regions[regionName].Add(container.Resolve(viewType));
        else
        {
            if (!pendingViews.TryGetValue(regionName, out var list)) pendingViews[regionName] = list = new();
            list.Add(viewType);
        }
        return this;
    }

    public void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
    {
        if (!Regions.ContainsRegionWithName(regionName))
        {
            var error = new NavigationResult(new NavigationContext(null, source, navigationParameters),
                new KeyNotFoundException($"No region named {regionName}."));
            // A null callback is accepted here, so a missing region then goes unreported. Prism's
            // overload throws ArgumentNullException for a null callback, and its extension methods
            // pass an empty one.
            navigationCallback?.Invoke(error);
            return;
        }
        Regions[regionName].RequestNavigate(source, navigationCallback, navigationParameters);
    }

    // ---- attached properties ----

    public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
        "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

    public static string GetRegionName(DependencyObject element) => (string)element.GetValue(RegionNameProperty);
    public static void SetRegionName(DependencyObject element, string value) => element.SetValue(RegionNameProperty, value);

    public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
        "RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

    public static IRegionManager GetRegionManager(DependencyObject target) => (IRegionManager)target.GetValue(RegionManagerProperty);
    public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

    /// <summary>
    /// Empty in this stub, since each region is made as soon as RegionName is set. In Prism this
    /// raises UpdatingRegions so that regions whose creation was delayed get made.
    /// </summary>
    public static void UpdateRegions() { }

    /// <summary>Makes the region for the element at once and adds it to the application's region manager.</summary>
    private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(d)) return;
        var name = e.NewValue as string;
        if (string.IsNullOrEmpty(name)) return;
        var container = ContainerLocator.Container;
        if (container == null) return;
        var manager = GetRegionManager(d) ?? (IRegionManager)container.Resolve(typeof(IRegionManager));
        // A second element naming a region that already exists gets no region here and no error.
        // In Prism, registering a second region under the same name fails.
        if (manager.Regions.ContainsRegionWithName(name)) return;

        var region = new Region(name, d is ContentControl || d is Selector, container);
        Attach(region, d);
        manager.Regions.Add(region);

        if (manager is RegionManager rm && rm.pendingViews.Remove(name, out var pending))
            foreach (var t in pending) region.Add(container.Resolve(t));
    }

    private static void Attach(Region region, DependencyObject host)
    {
        switch (host)
        {
            case ContentControl cc:
                region.ActiveViews.CollectionChanged += (_, _) => cc.Content = region.ActiveViews.FirstOrDefault();
                break;
            case Selector selector:
                selector.ItemsSource = region.Views;
                region.ActiveViews.CollectionChanged += (_, _) => selector.SelectedItem = region.ActiveViews.FirstOrDefault();
                selector.SelectionChanged += (_, args) =>
                {
                    if (args.OriginalSource != selector) return;
                    foreach (var item in args.RemovedItems) region.Deactivate(item);
                    foreach (var item in args.AddedItems)
                        if (region.Views.Contains(item)) region.Activate(item);
                };
                break;
            case ItemsControl ic:
                ic.ItemsSource = region.Views;
                break;
            default:
                throw new InvalidOperationException($"No region adapter for {host.GetType().Name}.");
        }
    }
}
