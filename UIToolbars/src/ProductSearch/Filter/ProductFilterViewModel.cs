/*
 * The view model drives a product search toolbar. It loads filter groups from the product service
 * and reruns a search whenever a filter option or the visible filter list changes. Results reach
 * other modules as Prism events rather than being returned. A search with checked filters calls
 * the filtered web-page query and publishes panel items. A text-only search runs catalog and
 * application queries in parallel, merges them by series, resolves catalog-only series to web
 * pages, ranks the result and publishes it. Picking a panel item and then options fills
 * SearchResult with catalog rows, and errors show in ErrorStatus until a timer clears them.
 */
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using ProductSelection;
using UICore;
using UICore.Events;
using Microsoft.Extensions.Logging;

namespace UIToolbars.ProductSearch.Filter;

/// <summary>
/// The region manager goes to the base type, whose NavigateBack is what CloseSearch uses to leave
/// the view.
/// </summary>
internal class ProductFilterViewModel : BindableNaviableBase
{
    private string searchText;
    private bool canSelect;
    private readonly IEventAggregator eventAggregator;
    private SearchResultItem selectedSearchItem;
    private List<OptionGroup> optionGroups;
    private bool showItemPanel;
    private bool showEmptyResult;
    private bool showReset;
    private readonly UserAppSettings settings;

    /// <summary>
    /// Bound as the search trigger; it runs the same DoFilteredSearch path that filter changes use,
    /// so typing alone never searches.
    /// </summary>
    public DelegateCommand UpdateSearch { get; private set; }

    private List<PanelItem> panelData = [];
    private string emptyResultMessage = "No results found! Try removing some filters";
    private string errorStatus = string.Empty;
    private string status = string.Empty;
    public ObservableCollection<SearchResultItem> SearchResult { get; set; } = [];
    private PanelItem lastPanelItem;
    /// <summary>
    /// Holds one chosen option per group, so a second pick in the same group replaces the first. It
    /// stays null until OptionSelected runs after a panel item was picked, and PanelItemSelected
    /// resets it to null.
    /// </summary>
    private Dictionary<OptionGroup, Option> selectedOptions;
    private readonly ProductService client;
    /// <summary>
    /// AutoReset is left at its default, so after the first start it keeps firing every interval.
    /// HandleError stops and restarts it so each new message stays visible for a full interval
    /// before Timer_Elapsed clears it.
    /// </summary>
    private readonly System.Timers.Timer timer;
    private readonly ILogger _logger;
    /// <summary>
    /// Belongs to the most recent SearchAsync call; a newer call swaps in its own source and
    /// cancels this one, and only the call that still owns it sets it back to null.
    /// </summary>
    private CancellationTokenSource _searchCts;
    private string allFiltersText = string.Empty;

    public ProductFilterViewModel(IEventAggregator eventAggregator, IRegionManager regionManager,
        UserAppSettings settings,
        ILogger logger,
        ProductService productService) : base(regionManager)
    {
        _logger = logger;

        client = productService;
        // A missing service is reported but construction goes on; every search path later checks
        // client and returns early instead of throwing.
        if (client == null)
        {
            HandleError("Service unavailable", null);
        }

        this.eventAggregator = eventAggregator;
        this.settings = settings;

        CloseSearchCommand = new DelegateCommand(CancelSearch);
        ResetFilters = new DelegateCommand(DoResetFilters);

        ReturnToPanelSearch = new DelegateCommand(() =>
        {
            SetVisibility(MainArea.Panel);
        });

        // Interval in milliseconds, so an error message stays visible for ten seconds.
        timer = new System.Timers.Timer(10000);
        timer.Elapsed += Timer_Elapsed;

        // Must exist before LoadFilters runs, because LoadFilters only fetches when this
        // collection is empty.
        FilterItems = [];

        // Seeded from the stored settings; SaveSearchHistory reassigns it after each successful
        // search so the binding sees the new list.
        SearchHistory = settings.SearchHistory;

        SetVisibility(MainArea.Panel);

        // Started without awaiting, so the constructor returns at the first await inside it;
        // LoadFilters catches its own exceptions and routes them to HandleError.
        LoadFilters();

        // Assigned only after LoadFilters has started.
        UpdateSearch = new DelegateCommand(Search);
    }

    /// <summary>
    /// Fetches filters only while FilterItems is empty, so a later call skips the fetch and just
    /// resets visibility and reruns the search with the current text.
    /// </summary>
    private async Task LoadFilters()
    {
        try
        {
            if (client == null)
            {
                HandleError("Service unavailable", null);

                return;
            }

            if (!FilterItems.Any())
            {
                Status = "Getting Filters";
                // Detached so nothing reacts to the collection while the fetch and conversion run.
                // It is reattached before ShowingAllFilters fills the list, so that fill raises
                // CollectionChanged; the rerun it starts returns early while no option is checked
                // and the text is blank.
                FilterItems.CollectionChanged -= FilterItems_CollectionChanged;

                // Both arguments are passed as empty strings, which asks for the filter groups
                // without narrowing them.
                var result = await client.GetWebpageFilters(string.Empty, string.Empty);

                if (result.IsSuccess && result.Data != null)
                {
                    ConvertFilterData(result.Data);
                }
                else
                {
                    HandleError(result.ErrorMessage, result.Exception);

                    // With the debug flag on, a failed fetch swaps in built-in demo filters and
                    // panel items, so the panel still has content to show.
                    if (FeatureFlags.Debug)
                    {
                        AllFilterItems = DemoFilterData();
                        PanelData = DemoPanelData();

                        Status = "Showing demo data";
                    }
                }

                FilterItems.CollectionChanged += FilterItems_CollectionChanged;

                // The setter rebuilds FilterItems through ApplyShowAllFilters even when the value
                // is already false, so this is what first fills the visible list with the default
                // groups.
                ShowingAllFilters = false;
                Status = string.Empty;
            }

            SetVisibility(MainArea.Panel);

            RaisePropertyChanged(nameof(AllFilterItems));

            // The first search uses whatever text is already set; with blank text and nothing
            // checked, DoFilteredSearch returns without calling the service.
            await DoFilteredSearch(SearchText ?? string.Empty);
        }
        catch (Exception ex)
        {
            HandleError("Error loading filters", ex);
        }
    }

    /// <summary>
    /// Any add, remove or clear of the visible groups reruns the search, because GetFilterState
    /// reads only visible groups.
    /// </summary>
    private async void FilterItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        await DoFilteredSearch(SearchText ?? string.Empty);
    }

    public string SearchText
    {
        get => searchText;
        // Clearing the text only collapses the history panel and shows the item panel; it does not
        // search or clear the results.
        set
        {
            SetProperty(ref searchText, value);

            if (string.IsNullOrWhiteSpace(value))
            {
                IsHistoryPanelExpanded = false;
                SetVisibility(MainArea.Panel);
            }
        }
    }

    public override async void OnNavigatedTo(NavigationContext navigationContext)
    {
        // Without a service the base navigation handling is skipped, so the view is left as the
        // constructor set it.
        if (client == null)
        {
            return;
        }

        base.OnNavigatedTo(navigationContext);
    }

    public List<PanelItem> PanelData
    {
        get => panelData;
        set => SetProperty(ref panelData, value);
    }

    public ObservableCollection<PdmFilterItem> FilterItems { get; set; }

    public UserAppSettings Settings
    {
        get => settings;
    }

    public List<OptionGroup> OptionGroups
    {
        get => optionGroups;
        // ShowReset ends up true only for a non-null, non-empty list. A null list gives null > 0,
        // which is false, and an empty list gives 0 > 0, also false.
        set
        {
            SetProperty(ref optionGroups, value);

            if (optionGroups == null)
            {
                ShowReset = false;
            }

            ShowReset = optionGroups?.Count > 0;
        }
    }

    public DelegateCommand CloseSearchCommand { get; private set; }
    public DelegateCommand ResetFilters { get; private set; }

    public DelegateCommand ReturnToPanelSearch { get; private set; }

    public SearchResultItem SelectedSearchItem
    {
        get => selectedSearchItem;
        // CanSelect follows the selection, so it is true exactly while an item is selected.
        set
        {
            SetProperty(ref selectedSearchItem, value);
            CanSelect = selectedSearchItem != null;
        }
    }

    public bool CanSelect
    {
        get => canSelect;
        set => SetProperty(ref canSelect, value);
    }

    public bool ShowItemPanel
    {
        get => showItemPanel;
        set => SetProperty(ref showItemPanel, value);
    }

    public bool ShowEmptyResult
    {
        get => showEmptyResult;
        set => SetProperty(ref showEmptyResult, value);
    }

    public string EmptyResultMessage
    {
        get => emptyResultMessage;
        set => SetProperty(ref emptyResultMessage, value);
    }

    public bool ShowReset
    {
        get => showReset;
        set => SetProperty(ref showReset, value);
    }

    public string ErrorStatus
    {
        get => errorStatus;
        set => SetProperty(ref errorStatus, value);
    }

    public string Status
    {
        get => status;
        set => SetProperty(ref status, value);
    }

    public bool ShowingAllFilters
    {
        get => showingAllFilters;
        // Setting this swaps the button text between "Fewer filters" and "More Filters" and
        // rebuilds FilterItems, even when the value did not change.
        set
        {
            SetProperty(ref showingAllFilters, value);
            AllFiltersText = showingAllFilters ? "Fewer filters" : "More Filters";

            ApplyShowAllFilters();
        }
    }

    public string AllFiltersText
    {
        get => allFiltersText;
        set => SetProperty(ref allFiltersText, value);
    }

    private void CloseSearch()
    {
        NavigateBack();
    }

    /// <summary>
    /// Publishes a failed CloudIesFile so listeners learn that no file was chosen, and then
    /// navigates back.
    /// </summary>
    private void CancelSearch()
    {
        eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile { Success = false });
        CloseSearch();
    }

    /// <summary>
    /// Turns on ShowReset as a side effect, because demo groups are shown without going through
    /// OptionGroups.
    /// </summary>
    private List<PdmFilterItem> DemoFilterData()
    {
        ShowReset = true;

        var list = new List<PdmFilterItem>();
        list.Add(new PdmFilterItem("Shape", new string[] { "Option A", "Option B", "Option C" }));
        list.Add(new PdmFilterItem("Size", new string[] { "Option X", "Option Y", "Option Z" }));
        list.Add(new PdmFilterItem("Aura", new string[] { "Option 1", "Option 2", "Option 3" }));

        return list;
    }

    //Store the true full filter list before any default filtering
    private List<PdmFilterItem> AllFilterItems;

    /// <summary>
    /// Only AllFilterItems is built here; FilterItems is filled later by ApplyShowAllFilters.
    /// </summary>
    private void ConvertFilterData(WebPageFilter[] data)
    {
        // Build the full list first — do NOT touch FilterItems yet
        AllFilterItems = data.Select(x => new PdmFilterItem(x.Name, x.Values) { Key = x.Key }).ToList();

        // Wire up options checkbox listener
        foreach (var item in AllFilterItems)
        {
            // Every option of every group is subscribed, including groups that are not shown, but
            // GetFilterState reads only FilterItems, so checks in hidden groups do not shape the
            // query.
            item.Options.ToList().ForEach(o => o.PropertyChanged += Item_PropertyChanged);
        }
    }

    /// <summary>
    /// Rebuilds the visible list from AllFilterItems and does nothing until the filters have been
    /// loaded.
    /// </summary>
    private void ApplyShowAllFilters()
    {
        if (AllFilterItems == null) return;

        // Group names are matched exactly and case-sensitively, so a group named differently
        // appears only when all filters are shown. The visible order follows AllFilterItems, not
        // this array.
        string[] defaults = { "Size", "Shape", "Design Select", "Mounting Type", "Environment", "Application", "Environmental Listing" };

        if (!showingAllFilters)
        {
            FilterItems.Clear();
            FilterItems.AddRange(AllFilterItems.Where(x => defaults.Contains(x.Name)));
        }
        else
        {
            FilterItems.Clear();
            foreach (var item in AllFilterItems)
                FilterItems.Add(item);
        }
    }

    /// <summary>
    /// Reacts to any property change on an option, not only IsChecked, and reruns the search with
    /// the current text.
    /// </summary>
    private async void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        await DoFilteredSearch(SearchText ?? string.Empty);
    }

    private List<PanelItem> DemoPanelData()
    {
        var list = new List<PanelItem>();

        for (int i = 0; i < 35; i++)
        {
            list.Add(new PanelItem { Name = "Demo Item " + i, Thumbnail = null, Id = 456337 + i, WebsiteName = "Demo Series", Brand = string.Empty , WebsiteId = 456337 + i});
        }

        return list;
    }

    /// <summary>
    /// Builds one WebPageFilter per visible group that has at least one checked option and a
    /// non-null Key and Name. For example, Shape with Option A and Option C checked becomes Name
    /// "Shape" with values [Option A, Option C], and Size with nothing checked is left out.
    /// </summary>
    private WebPageFilter[] GetFilterState()
    {
        var list = new List<WebPageFilter>();

        foreach (var item in FilterItems)
        {
            var selectedOptions = item.Options.Where(x => x.IsChecked)
                .Select(x => x.OptionName)
                .ToArray();

            if (selectedOptions != null && selectedOptions.Length != 0 && item.Key != null && item.Name != null)
            {
                var filter = new WebPageFilter
                {
                    Name = item.Name,
                    Key = item.Key,
                    SortOrder = 0,
                    Values = selectedOptions?.Select(y => new WebFilterValue { Name = y ?? "unknown" }).ToArray() ?? []
                };

                list.Add(filter);
            }
        }

        return list.ToArray();
    }

    /// <summary>
    /// Picks the search kind. With no filters and blank text it does nothing; with any filter it
    /// runs the filtered web-page query, still passing the text; otherwise it runs the text-only
    /// search.
    /// </summary>
    private async Task DoFilteredSearch(string searchText)
    {
        if (client == null)
        {
            return;
        }

        var filters = GetFilterState();

        var search = searchText ?? string.Empty;

        if (filters.Length == 0 && string.IsNullOrWhiteSpace(search))
        {
            return;
        }

        Status = "Searching...";
        // Collapses the history panel, since a search is now running.
        IsHistoryPanelExpanded = false;

        if (filters.Length != 0)
        {
            var results = await client.SearchWithFilters(search, filters, string.Empty);

            Status = null;

            if (results.IsSuccess && results.Data != null)
            {
                SaveSearchHistory(search);

                // Drops rows with no BrandName and keeps the first row for each Id, so repeated
                // web pages appear once.
                PanelData = results.Data.Where(x => x.BrandName != null)
                    .Select(x => new PanelItem { Id = x.Id, Name = x.Name, Brand = x.BrandAcronym,
                        WebsiteName = x.WebsiteName, WebsiteId = x.WebsiteId, ThumbnailUrl = x.ImageUrl })
                    .DistinctBy(x => x.Id)
                   .ToList();

                // Panel items reach other views only through this event; PanelData is also kept
                // locally for binding.
                eventAggregator.GetEvent<ProductPanelEvent>().Publish(new ProductPanelData { Items = PanelData.ToArray() });

                // An empty filtered result switches to the empty-result message instead of a blank
                // panel.
                SetVisibility(PanelData.Any() ? MainArea.Panel : MainArea.Empty);
            }
            else
            {
                HandleError(results.ErrorMessage, results.Exception);
            }
        }
        else //clears out filters so we search by text only
        {
            await DoSearch();
        }
    }

    /// <summary>
    /// Command handler; async void, because DelegateCommand takes a plain action.
    /// </summary>
    private async void Search()
    {
        await DoFilteredSearch(SearchText ?? string.Empty);
    }

    private async Task DoSearch()
    {
        // Blank text or a missing service stops here with a status message before any request is
        // made.
        if (client == null || string.IsNullOrWhiteSpace(SearchText))
        {
            Status = "Product service is not initialized";

            return;
        }

        await SearchAsync(SearchText);
    }

    /// <summary>
    /// Runs the text-only search. The token is not passed to the service calls, so a superseded
    /// search still finishes its requests, but its results are dropped at the
    /// ThrowIfCancellationRequested checks.
    /// </summary>
    private async Task SearchAsync(string searchText)
    {
        // Cancel any in-flight search and create a fresh CTS
        var cts = new CancellationTokenSource();
        // The field is swapped before the old source is cancelled, so when the older call reaches
        // its finally it is no longer current and leaves Status alone.
        var oldCts = _searchCts;
        _searchCts = cts;

        oldCts?.Cancel();
        oldCts?.Dispose();

        var ct = cts.Token;
        Status = "Searching...";

        try
        {
            // Kick off both searches simultaneously
            var catalogTask = GetCatalogSearchBatchAsync(searchText);
            var applicationTask = GetApplicationSearchBatchAsync(searchText);

            // Both queries run at once. Only OperationCanceledException is caught below; other
            // exceptions pass through the finally to the caller.
            await Task.WhenAll(applicationTask, catalogTask);

            // A newer search may have started while awaiting; throwing here skips publishing stale
            // results.
            ct.ThrowIfCancellationRequested();

            var appBatch = await applicationTask;
            var catalogBatch = await catalogTask;

            if (!appBatch.IsSuccess && !catalogBatch.IsSuccess)
            {
                HandleError(appBatch.ErrorMessage, appBatch.Exception);

                return;
            }

            // ---- Build merged list ----
            var merged = await BuildMergedItems(appBatch, catalogBatch, ct);

            // With nothing to show, an empty result is published so listeners clear their previous
            // list.
            if (merged.Length == 0)
            {
                PublishEmpty();
                return;
            }

            // ---- Cancelled before publish ----
            ct.ThrowIfCancellationRequested();

            // History is saved only for searches that produced results and were not superseded.
            SaveSearchHistory(searchText);
            SetVisibility(MainArea.Panel);

            // Ranks by how many of Series and Catalog contain the term. For the term "led", Series
            // "LED Strip" with Catalog "LS-LED" scores 2 and ranks above an item matching only its
            // series; ties sort by Series.
            var ordered = merged
                .OrderByDescending(x => ScoreMatch(x, searchText))
                .ThenBy(x => x.Series)
                .ToArray();

            // Panel is true when any item is an application-level result.
            eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData
            {
                Items = ordered,
                Panel = ComputePanel(ordered)
            });
        }
        catch (OperationCanceledException) { }
        finally
        {
            // ---- Only clear status if this is still the current search ----
            if (_searchCts == cts)
            {
                Status = null;
                _searchCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Items defaults to empty and IsSuccess to true, so a batch given only Source and Items counts
    /// as a success.
    /// </summary>
    internal sealed class SearchResultBatch
    {
        public SearchResultSource Source { get; init; }
        public IReadOnlyList<SearchResult> Items { get; init; } = Array.Empty<SearchResult>();
        public bool IsSuccess { get; init; } = true;
        public string ErrorMessage { get; init; }
        public Exception Exception { get; init; }
    }

    internal enum SearchResultSource
    {
        Catalog,
        Application
    }

    /// <summary>
    /// Wraps an IList without copying, so later changes to the list show through this view.
    /// </summary>
    private sealed class ListReadOnlyAdapter<T> : IReadOnlyList<T>
    {
        private IList<T> inner;

        public ListReadOnlyAdapter(IList<T> inner)
        {
            this.inner = inner;
        }

        public int Count => inner.Count;

        public T this[int index] => inner[index];

        public IEnumerator<T> GetEnumerator() => inner.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// A missing service, a failed call or null data each give a failed batch tagged Catalog,
    /// carrying whatever error details the call returned.
    /// </summary>
    private async Task<SearchResultBatch> GetCatalogSearchBatchAsync(string searchText)
    {
        if (client == null)
        {
            return new SearchResultBatch
            {
                Source = SearchResultSource.Catalog,
                IsSuccess = false
            };
        }

        // The second argument is passed through unchanged to the fuzzy catalog query.
        var result = await client.GetFuzzyCatalogSearchResults(searchText, 1000);

        if (!result.IsSuccess || result.Data == null)
        {
            return new SearchResultBatch
            {
                Source = SearchResultSource.Catalog,
                IsSuccess = false,
                ErrorMessage = result.ErrorMessage,
                Exception = result.Exception
            };
        }

        return new SearchResultBatch
        {
            Source = SearchResultSource.Catalog,
            Items = AsReadOnlyList(result.Data)
        };
    }

    /// <summary>
    /// DoApplicationSearch reports its own errors and returns an empty array, so this batch keeps
    /// the default IsSuccess of true.
    /// </summary>
    private async Task<SearchResultBatch> GetApplicationSearchBatchAsync(string searchText)
    {
        var items = await DoApplicationSearch(searchText);

        return new SearchResultBatch
        {
            Source = SearchResultSource.Application,
            Items = items
        };
    }

    // Scores how many metadata fields contain the search term
    private static int ScoreMatch(SearchResult item, string term)
    {
        // The score ranges from 0 to 2. A null field gives an empty span and so adds nothing.
        int score = 0;
    
        if (item.Series.AsSpan().Contains(term, StringComparison.OrdinalIgnoreCase)) score++;
        if (item.Catalog.AsSpan().Contains(term, StringComparison.OrdinalIgnoreCase)) score++;
    
        return score;
    }

    // Wraps IEnumerable<T> as IReadOnlyList<T> without allocating when the source
    // is already a List<T> — falls back to ToList() only for lazy enumerables.
    private static IReadOnlyList<T> AsReadOnlyList<T>(IEnumerable<T> items)
        => items switch
        {
            IReadOnlyList<T> r => r,
            IList<T> l => new ListReadOnlyAdapter<T>(l),
            _ => items.ToList()
        };

    /// <summary>
    /// Shows the item panel rather than the empty-result area and publishes no items with Panel
    /// false.
    /// </summary>
    private void PublishEmpty()
    {
        SetVisibility(MainArea.Panel);
        eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData
        {
            Items = Array.Empty<SearchResult>(),
            Panel = false
        });
    }

    // ---------------------------------------------------------
    // SHARED BUILD
    // ---------------------------------------------------------
    internal async Task<SearchResult[]> BuildMergedItems(
        SearchResultBatch appBatch,
        SearchResultBatch catalogBatch,
        CancellationToken ct)
    {
        // Series are compared case-insensitively throughout the merge, so "Alpha" and "ALPHA"
        // count as the same series.
        var cmp = StringComparer.OrdinalIgnoreCase;
        // A null batch or a batch with no items is treated as empty, so the merge still works when
        // one side returned nothing.
        var catalogItems = catalogBatch?.Items ?? Array.Empty<SearchResult>();

        // Application results are kept first, one per Id, so they win over catalog results for the
        // same series.
        var merged = (appBatch?.Items ?? Array.Empty<SearchResult>())
        .DistinctBy(item => item.Id)
        .ToList();

        // Track every series name already in merged — application-only + catalog app results
        var coveredSeries = merged
        .Where(item => item.Type == ResultType.Application)
        .Select(item => item.Series)
        .Where(s => !string.IsNullOrWhiteSpace(s))
        .ToHashSet(cmp);

        // For catalog results that are application type, check if their series is already
        // represented — if not, add it directly from what catalog returned
        foreach (var item in catalogItems.Where(item => item.Type == ResultType.Application))
        {
            // HashSet.Add returns false for a series already present, so one call both checks and
            // marks it. Only the first catalog item of each new series is added, with Catalog set
            // to the series name and WebPageId to its Id.
            if (coveredSeries.Add(item.Series))
            {
                // Series not yet in merged — use catalog metadata directly
                merged.Add(new SearchResult
                {
                    Id = item.Id,
                    Series = item.Series,
                    Manufacturer = item.Manufacturer,
                    BrandAcronym = item.BrandAcronym,
                    Catalog = item.Series,
                    Type = item.Type,
                    WebPageId = item.Id
                });
            }
            // If already covered, skip — series level result already represents it
        }

        // ---- Step 2: identify type-0 series not yet represented ----
        var catalogOnlyGroups = catalogItems
            .Where(item => item.Type == ResultType.Catalog && !string.IsNullOrWhiteSpace(item.Series))
            .GroupBy(item => item.Series, cmp)
            .Where(g => !coveredSeries.Contains(g.Key))
            .ToList();

        // ---- Step 3: resolve to highest level via GetWebPages ----
        if (catalogOnlyGroups.Count > 0 && client != null)
        {
            // Stops before starting one web-page lookup per group if a newer search has begun.
            ct.ThrowIfCancellationRequested();

            // One GetWebPages lookup per catalog-only series, all run concurrently. For example,
            // ten catalog rows in two series give two lookups.
            var resolveTasks = catalogOnlyGroups
                .Select(g => ResolveGroupToSeriesAsync(g.Key, g.ToList()))
                .ToList();

            var resolvedGroups = await Task.WhenAll(resolveTasks);

            // The lookups may finish after a newer search started; stopping here drops their
            // results.
            ct.ThrowIfCancellationRequested();

            foreach (var (seriesItems, fallbackItems) in resolvedGroups)
            {
                if (seriesItems.Count > 0)
                {
                    foreach (var seriesItem in seriesItems)
                    {
                        // Several groups can resolve to the same web-page series, for example two
                        // part-number series that sit on one page; the set adds that series only
                        // once.
                        if (coveredSeries.Add(seriesItem.Series))
                        {
                            merged.Add(seriesItem);
                        }
                    }
                }
                else
                {
                    // Service unavailable or no matches — keep original type-0 chips
                    merged.AddRange(fallbackItems);
                }
            }
        }
        else
        {
            // No client or nothing to resolve — add original type-0 items as-is
            foreach (var group in catalogOnlyGroups)
            {
                foreach (var item in group)
                {
                    // Copied without a WebPageId, since these rows were never resolved to a page.
                    merged.Add(new SearchResult
                    {
                        Id = item.Id,
                        Series = item.Series,
                        Manufacturer = item.Manufacturer,
                        BrandAcronym = item.BrandAcronym,
                        Catalog = item.Catalog,
                        Type = item.Type
                    });
                }
            }
        }

        return merged.ToArray();
    }

    // ---------------------------------------------------------
    // HELPER TO RESOLVE A TYPE-0 SERIES NAME TO ITS TYPE-2 WEBSITEID
    // ---------------------------------------------------------
    private async Task<(List<SearchResult> seriesItems, List<SearchResult> fallbackItems)> ResolveGroupToSeriesAsync(
        string seriesName,
        List<SearchResult> groupItems)
    {
        // Without a service every item of the group comes back as fallback.
        if (client == null)
        {
            return ([], groupItems);
        }

        // Looks up web pages by the series name taken from the catalog rows.
        var result = await client.GetWebPages(seriesName);

        // No page found leaves the group on its original catalog rows.
        if (!result.IsSuccess || result.Data == null || result.Data.Length == 0)
            return ([], groupItems);

        // ---- Filter by manufacturer from the original catalog items ----
        var manufacturer = groupItems
        .Select(i => i.Manufacturer)
        .FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));

        // Step 1: narrow by brand
        var brandMatches = !string.IsNullOrWhiteSpace(manufacturer)
            ? result.Data.Where(s => string.Equals(s.BrandName, manufacturer, StringComparison.OrdinalIgnoreCase)).ToArray()
            : result.Data;

        // Fall back to all results if brand filter eliminates everything
        if (brandMatches.Length == 0)
        {
            // If no page carries that brand, every returned page stays in play instead of losing
            // the group.
            brandMatches = result.Data;
        }

        // Step 2: if still multiple matches, prefer exact name match
        var exactMatches = brandMatches
            .Where(s => string.Equals(s.Name, seriesName, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // An exact name match narrows the set further. For example, pages "Gamma" and "Gamma Pro"
        // for series "Gamma" leave only "Gamma".
        if (exactMatches.Length > 0)
        {
            brandMatches = exactMatches;
        }

        // Pages with no products are dropped. Each remaining page becomes an application-level
        // result whose Id and WebPageId are the website id.
        var searchResults = brandMatches
        .Where(s => s.ProductCount > 0)
        .Select(s => new SearchResult
        {
            Id = s.WebsiteId,
            Series = s.Name,
            Manufacturer = s.BrandName,
            BrandAcronym = s.BrandAcronym,
            Catalog = s.WebsiteName,
            Type = ResultType.Application,
            WebPageId = s.WebsiteId
        })
        .ToList();

        // If every page had zero products, the group falls back to its original catalog rows.
        return searchResults.Count > 0
        ? (searchResults, [])
        : ([], groupItems);
    }

    /// <summary>
    /// True when any item is an application-level result; an empty array gives false.
    /// </summary>
    internal static bool ComputePanel(SearchResult[] items)
        => items.Any(i => i.Type == ResultType.Application);

    private void SaveSearchHistory(string term)
    {
        // Empty text is not stored, but whitespace-only text is passed on to the settings.
        if (string.IsNullOrEmpty(term)) return;
        settings.AddSearchHistory(term);
        SearchHistory = settings.SearchHistory;
    }

    private static bool IsApplicationSearch(string term) => !term.Contains(' ');

    /// <summary>
    /// Errors are reported through HandleError here, and an empty array is returned either way, so
    /// callers never see a failure from this path.
    /// </summary>
    private async Task<SearchResult[]> DoApplicationSearch(string term)
    {
        if (client == null)
        {
            return [];
        }

        var result = await client.GetWebPages(term);

        if (result.IsSuccess && result.Data != null)
        {
            // Pages with no products are dropped; each remaining page is mapped to an
            // application-level result keyed by its website id.
            return result.Data.Where(x => x.ProductCount > 0)
                .Select(x => new SearchResult
                {
                    Catalog = x.WebsiteName,
                    Id = x.WebsiteId,
                    Series = x.Name,
                    Manufacturer = x.BrandName,
                    BrandAcronym = x.BrandAcronym,
                    Type = ResultType.Application,
                    WebPageId = x.WebsiteId
                }
                ).ToArray();
        }
        else
        {
            HandleError(result.ErrorMessage, result.Exception);

            return [];
        }
    }

    public bool IsHistoryPanelExpanded
    {
        get
        {
            // An empty history always reads as collapsed. A null history gives null == 0, which is
            // false, so the stored flag is returned.
            bool empty = SearchHistory?.Count() == 0;

            if (empty)
            {
                return false;
            }

            return isHistoryPanelExpanded;
        }
        set => SetProperty(ref isHistoryPanelExpanded, value);
    }

    private List<string> searchHistory;

    private bool isHistoryPanelExpanded;
    private bool showingAllFilters;
    private bool showPhotometry;

    public List<string> SearchHistory
    {
        get => searchHistory;
        set => SetProperty(ref searchHistory, value);
    }

    /// <summary>
    /// Exactly one of the item panel and the empty-result area is shown, and photometry is always
    /// hidden.
    /// </summary>
    private void SetVisibility(MainArea area)
    {
        ShowItemPanel = area == MainArea.Panel;
        ShowEmptyResult = area == MainArea.Empty;
        ShowPhotometry = false;
    }

    private enum MainArea
    {
        Panel,
        Empty
    }

    private void HandleError(string msg, Exception ex)
    {
        // Shows the message and restarts the clearing timer. The exception may be null, which the
        // logger accepts.
        ErrorStatus = msg;

        if (timer != null)
        {
            timer.Stop();
            timer.Start();
        }

        _logger.LogError(ex, msg);
    }

    private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Runs on a timer thread, so the change notification for ErrorStatus is raised from that
        // thread.
        ErrorStatus = string.Empty;
    }

    public bool ShowPhotometry
    {
        get => showPhotometry;
        set => SetProperty(ref showPhotometry, value);
    }

    /// <summary>
    /// Clears the earlier refinement and remembers the item, so OptionSelected and FilterSearch
    /// later search within it.
    /// </summary>
    public async Task PanelItemSelected(PanelItem item)
    {
        if (client == null)
        {
            return;
        }

        if (item != null)
        {
            SearchResult.Clear();
            OptionGroups = [];
            selectedOptions = null;
            lastPanelItem = item;

            Status = "Searching...";

            // Passes the website id, null and the value 1000 through to the web-page results
            // query.
            var result = await client.GetWebPageResults(item.WebsiteId, null, 1000);
            
            Status = null;

            if (result.IsSuccess && result.Data != null)
            {
                eventAggregator.GetEvent<ProductSearchEvent>().Publish(
                    new ProductSearchData
                    {
                        Items = result.Data.ToArray(),
                        Series = string.IsNullOrEmpty(item.SeriesName) ? item.Name : item.SeriesName,
                        SeriesDisplayName = item.WebsiteName,
                        Brand = item.Brand,
                        WebPageName = item.WebsiteName,
                        WebPageId = item.WebsiteId
                    }
                );
            }
            else
            {
                HandleError(result.ErrorMessage, result.Exception);
            }
        }
    }

    /// <summary>
    /// Does nothing until a panel item has been picked. Each group keeps only its latest option,
    /// and every pick reruns the refinement search.
    /// </summary>
    public async Task OptionSelected(OptionGroup group, Option option)
    {
        if (lastPanelItem == null)
        {
            return;
        }

        if (selectedOptions == null)
        {
            selectedOptions = [];
        }

        selectedOptions[group] = option;

        await FilterSearch();
    }

    /// <summary>
    /// Searches the catalog by the remembered item's name with all chosen options, and needs a
    /// selected item, at least one option and a service.
    /// </summary>
    public async Task FilterSearch()
    {
        if (lastPanelItem == null || selectedOptions == null || client == null)
        {
            return;
        }

        Status = "Filtering...";

        var result = await client.GetCatalogSearchResults(
            lastPanelItem.Name,
            selectedOptions.Values.ToArray(),
            1000);

        Status = null;

        if (result.IsSuccess && result.Data != null)
        {
            // Results replace the rows of the previous refinement.
            SearchResult.Clear();
            SearchResult.AddRange(result.Data.Select(x => new SearchResultItem
            {
                Id = x.Id,
                Catalog = x.Catalog,
                Description = x.Description,
                Distribution = x.Distribution
            }).ToList());

            // An empty refinement shows the empty-result message; otherwise the item panel stays
            // visible.
            SetVisibility(SearchResult.Count > 0 ? MainArea.Panel : MainArea.Empty);
        }
        else
        {
            HandleError(result.ErrorMessage, result.Exception);
        }
    }

    /// <summary>
    /// Clears checks only in the visible groups; any change an option raises reaches
    /// Item_PropertyChanged, which reruns the search.
    /// </summary>
    public void DoResetFilters()
    {
        foreach (var item in FilterItems)
        {
            foreach (var option in item.Options)
            {
                option.IsChecked = false;
            }
        }
    }
}
