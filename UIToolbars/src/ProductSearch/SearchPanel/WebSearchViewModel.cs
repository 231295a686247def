using Prism.Commands;
using Prism.Regions;
using Prism.Events;
using DomainData.Project;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DomainLogic.Services;
using System.Collections.ObjectModel;
using UICore;
using ProductSelection;
using Utilities;
using UICore.Events;
using System.Timers;
using Microsoft.Extensions.Logging;
using static UICore.Events.ProductSearchAction;
using System.Reflection;

namespace UIToolbars.ProductSearch.SearchPanel;

[System.Runtime.Versioning.SupportedOSPlatform("windows7.0")]
class WebSearchViewModel : BindableNaviableBase
{
    readonly IEventAggregator eventAggregator;
    readonly IProjectData? data;
    private readonly ILogger? _logger;
    private readonly UserAppSettings userAppSettings;
    private bool canSelect;
    private SearchResultItem? selectedSearchItem;
    private List<OptionGroup>? optionGroups;
    private bool showSearchGrid = false;
    private bool showEmptyResult = false;
    private string emptyResultMessage = "No results found!";
    private bool showFilterPanel = false;
    private int initialResultCount;
    private readonly ProductService? client;
    private readonly System.Timers.Timer timer;
    private bool busy;

    public ObservableCollection<SearchResultItem> SearchResult { get; set; } = new();

    // Raw, unfiltered results from the current page/exact-match search
    private List<SearchResultItem>? webPageResults;

    // Filtered subset from chip filtering; null = no chip filter active
    private List<SearchResultItem>? chipFilteredResults;

    private CancellationTokenSource? _previewCts;

    // Tracks the brand and series of the last displayed results
    // so filter methods can reuse them without depending on
    // whatever is currently selected in the dropdown
    private string? lastBrand;
    private string? lastSeries;

    // Monotonically increasing counter incremented at the start of each ShowSearchResults call.
    // Any async continuation that captures this value can check whether it is still current
    // before writing to the shared lastBrand/lastSeries fields.
    private int _showResultsSeq = 0;

    ProductAction action;
    Guid? parentProductId;
    Guid? targetPhotometryId;

    public WebSearchViewModel(IEventAggregator eventAggregator, IRegionManager regionManager,
        ILogger logger, IProjectData data, UserAppSettings settings,
        ProductService productService) : base(regionManager)
    {
        _logger = logger;
        client = productService;

        if (client == null)
        {
            // Construction still completes without the service. Every operation that uses client
            // returns early when it is null.
            HandleError("Service Unavailable", null);
        }

        userAppSettings = settings;
        this.eventAggregator = eventAggregator;
        this.data = data;

        CloseSearchCommand = new DelegateCommand(CloseSearch);
        ResetFilters = new DelegateCommand(DoResetFilters);
        Select = new DelegateCommand(SelectItem);
        ReturnToPanelSearch = new DelegateCommand(CloseSearch);
        NavigationRegion = "ProductRegion";
        NavigationDefault = "ProductFilterOnly";

        // 10 seconds is how long an error stays visible. HandleError restarts the timer, so each
        // new error gets the full time.
        timer = new System.Timers.Timer(10000);
        timer.Elapsed += Timer_Elapsed;

        //Subscribe to the event that will be published when the button is clicked
        eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
        eventAggregator.GetEvent<OpenProductSearchEvent>().Subscribe(Open);

        // Wire up sub-view model events
        FilterModel = new CatalogFilterViewModel();
        FilterModel.FiltersApplied += OnFiltersApplied;
        // These async lambdas become async void handlers, so an exception in PreviewItem or
        // GridItemSelected is not seen by FilterModel.
        FilterModel.PreviewRequested += async (item) => await PreviewItem(item);
        FilterModel.SelectRequested += async (item) => await GridItemSelected(item);
        FilterModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CatalogFilterViewModel.IsLoading))
                RaisePropertyChanged(nameof(ToolbarButtonText));
        };

        // Toolbar filter button: close photometry if open, otherwise reset the filters
        ToolbarFilterCommand = new DelegateCommand(ExecuteToolbarFilter);
    }

    public CatalogFilterViewModel FilterModel { get; }
    public DelegateCommand ToolbarFilterCommand { get; }

    private void ExecuteToolbarFilter()
    {
        if (ShowPhotometry)
        {
            // Cancel any pending preview so a late response cannot turn photometry back on after
            // it was closed.
            _previewCts?.Cancel();
            ShowPhotometry = false;
            SelectedSearchItem = null;
            return;
        }
        FilterModel.SmartResetFilters.Execute();
    }

    /// <summary>
    /// Dynamically listen for events. If listening is set to false, will unsubscribe
    /// </summary>
    /// <param name="listen"></param>
    public void ListenForEvents(bool listen)
    {
        if (listen)
            eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
        else
            eventAggregator.GetEvent<ProductSearchEvent>().Unsubscribe(HandleEvent);
    }

    /// <summary>
    /// Displays the results of a web search. Used by SingleView's ClipProduct to also show search
    /// results when a re-search is performed within a single view
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public async Task ShowResults(ProductSearchData data)
    {
        await ShowSearchResults(data.Items, data.Brand, data.Series, data.SeriesDisplayName, data.WebPageName, data.WebPageId);
    }

    private void Open(ProductSearchAction data)
    {
        action = data.Action;
        parentProductId = data.TargetProduct;
        targetPhotometryId = data.TargetPhotometryId;
    }

    /// <summary>
    /// async void is used because this is an event handler. Any exception after the first await is
    /// not returned to the publisher.
    /// </summary>
    private async void HandleEvent(ProductSearchData data)
    {
        // This event is for the panel, make sure it's not a panel message
        if (data.Panel || data.Local)
        {
            return;
        }

        regionManager.Regions["ProductRegion"].RequestNavigate("WebSearchGrid");
        await ShowSearchResults(data.Items, data.Brand, data.Series, data.SeriesDisplayName, data.WebPageName, data.WebPageId);
    }

    string searchFilter = string.Empty;
    public string SearchFilter
    {
        get { return searchFilter; }
        set
        {
            SetProperty(ref searchFilter, value);
            ApplyAllFilters();
        }
    }

    // ==========================
    // Commands
    // ==========================
    public DelegateCommand CloseSearchCommand { get; private set; }
    public DelegateCommand ResetFilters { get; private set; }
    public DelegateCommand Select { get; private set; }
    public DelegateCommand ReturnToPanelSearch { get; private set; }

    public SearchResultItem? SelectedSearchItem
    {
        get { return selectedSearchItem; }
        set
        {
            SetProperty(ref selectedSearchItem, value);
            CanSelect = selectedSearchItem != null;
        }
    }

    public bool CanSelect
    {
        get { return canSelect; }
        set
        {
            SetProperty(ref canSelect, value);
        }
    }

    // List of possible options (i.e. lumens)
    public List<OptionGroup>? OptionGroups
    {
        get { return optionGroups; }
        set
        {
            SetProperty(ref optionGroups, value);
        }
    }

    // Visibility
    public bool ShowSearchGrid
    {
        get { return showSearchGrid; }
        set
        {
            SetProperty(ref showSearchGrid, value);
        }
    }

    public bool ShowEmptyResult
    {
        get { return showEmptyResult; }
        set
        {
            SetProperty(ref showEmptyResult, value);
        }
    }
    public string EmptyResultMessage
    {
        get { return emptyResultMessage; }
        set
        {
            SetProperty(ref emptyResultMessage, value);
        }
    }
    public string ErrorStatus
    {
        get
        {
            return errorStatus;
        }
        set
        {
            SetProperty(ref errorStatus, value);
        }
    }

    string errorStatus = string.Empty;

    // Status -- displays quick result counts and --
    // possibly quick filter values
    string status = string.Empty;
    public string Status
    {
        get
        {
            return status;
        }
        set
        {
            SetProperty(ref status, value);
            RaisePropertyChanged(nameof(ToolbarButtonText));
        }
    }

    /// <summary>
    /// Priority order: the photometry view, then filter loading, then the status count.
    /// </summary>
    public string ToolbarButtonText => ShowPhotometry ? "Show Filters" : FilterModel.IsLoading ? "Loading Filters..." : Status;

    bool showPhotometry;
    public bool ShowPhotometry
    {
        get { return showPhotometry; }
        set
        {
            SetProperty(ref showPhotometry, value);
            RaisePropertyChanged(nameof(ShowFilterInPanel));
            RaisePropertyChanged(nameof(ShowRightPanel));
            RaisePropertyChanged(nameof(ToolbarButtonText));
        }
    }

    public bool ShowFilterPanel
    {
        get { return showFilterPanel; }
        set
        {
            SetProperty(ref showFilterPanel, value);
            // Also raise ShowFilterInPanel as it is dependent upon this property as well
            RaisePropertyChanged(nameof(ShowFilterInPanel));
            RaisePropertyChanged(nameof(ShowRightPanel));
        }
    }

    public bool ShowFilterInPanel
    {
        get
        {
            // Photometry takes over the right panel, so filters are hidden while it is open even
            // if the filter panel is on.
            return ShowFilterPanel && !ShowPhotometry;
        }
    }

    public bool ShowRightPanel
    {
        get
        {
            return ShowPhotometry || ShowFilterPanel;
        }
    }

    private void CloseSearch()
    {
        ShowFilterPanel = false;
        NavigateBack();
    }

    private void SetVisibility(MainArea area)
    {
        ShowSearchGrid = area == MainArea.Search;
        ShowEmptyResult = area == MainArea.Empty;
        ShowPhotometry = false;
    }

    /// <summary>
    /// This is intended to be used when an error is encountered. Will display the error and
    /// will optionally log the error and exception that caused it
    /// </summary>
    /// <param name="msg"></param>
    /// <param name="ex"></param>
    private void HandleError(string msg, Exception? ex)
    {
        ErrorStatus = msg;

        // This timer clears the error message after 10 seconds
        if (timer != null)
        {
            timer.Stop();
            timer.Start();
        }

        if (_logger != null)
            _logger.LogError(ex, msg);
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        ErrorStatus = string.Empty;
    }

    /// <summary>
    /// Displays results.
    /// </summary>
    /// <param name="items"></param>
    /// <param name="brand"></param>
    /// <param name="series"></param>
    /// <param name="webPageName"></param>
    /// <param name="webPageId"></param>
    /// <returns></returns>
    private async Task ShowSearchResults(SearchResult[]? items, string? brand, string? series, string? seriesDisplayName = null, string? webPageName = null, int webPageId = 0)
    {
        if (client == null)
        {
            return;
        }

        // Increment the sequence counter. Each ShowSearchResults call gets its own seq value.
        // After every subsequent await, we check against lastBrand/lastSeries — which only
        // change inside this method — and skip results if a newer call has arrived.
        int seq = ++_showResultsSeq;
        // Take the sequence number before any await. Each continuation compares it with
        // _showResultsSeq afterwards, so a slow earlier search cannot overwrite the results or
        // status of a newer one.
        lastBrand = brand;
        lastSeries = series;

        if (items != null)
        {
            // Clear existing data
            SearchResult.Clear();
            // Clearing the old list here leaves webPageResults empty rather than null until it is
            // replaced below. Any ApplyAllFilters triggered in between therefore sees no items.
            webPageResults?.Clear();
            chipFilteredResults = null;
            OptionGroups = new List<OptionGroup>();
            // Setting SearchFilter runs ApplyAllFilters. Because chipFilteredResults is already
            // null and webPageResults is empty, that pass shows nothing instead of the previous
            // page's items.
            SearchFilter = string.Empty;

            // Cancel any preview that is still loading
            _previewCts?.Cancel();

            // Clear previous selection so OnSearchFilterChanged or FilterModel.Initialize
            // cannot accidentally restore the old item
            SelectedSearchItem = null;

            // Reset the filter panel completely: clears all inner VM state including
            // _isInitializing before any new data arrives
            FilterModel.ClearImmediate(setLoading: items.Length > 0);
            ShowFilterPanel = items.Length > 0;

            // A webPageId of 0 means no page was given. A series name alone is enough context to
            // ask for option groups.
            bool hasSeriesContext = !string.IsNullOrEmpty(series) || webPageId > 0;

            // Immediately populate the FilterViewModel details so the series card
            // renders right away, even if the user is already in the filter view
            if (ShowFilterPanel && hasSeriesContext)
            {
                FilterModel.ShowCardPlaceholder(seriesDisplayName ?? series ?? webPageName);
                // webPageId > 0 implies a brand context (same brand is set by SeriesSearchView)
                if (!string.IsNullOrEmpty(brand) && webPageId > 0)
                    FilterModel.BeginSeriesDetailsLoad(client, brand, webPageId);
            }

            SetVisibility(MainArea.Search);

            // Store the full set of results for the page
            webPageResults = items.Select(x => new SearchResultItem
            {
                Id = x.Id,
                Catalog = x.Catalog,
                Description = x.Description,
                Distribution = x.Distribution,
                BrandAcronym = x.BrandAcronym,
                WebPageId = x.WebPageId,
                WebPageName = x.WebPageName
            }).ToList();

            // Record original count for status reporting after each filter is applied
            initialResultCount = webPageResults.Count;

            // Copy initial set of data, this is what will be filtered
            SearchResult.AddRange(webPageResults);
            UpdateStatusText();

            // If retrieving by series and results were returned, get the option groups
            // first so they are available for both the FilterViewModel initializer
            // and the backward-compatible OptionGroups property.
            if (SearchResult.Count > 0 && !string.IsNullOrEmpty(brand) && hasSeriesContext)
            {
                Status = "Checking options...";
                // When series is null, an empty string is sent for it. For the page name the order
                // is webPageName, then series, then empty.
                Result<OptionGroup[]> searchResult = await client.GetOptionValues(brand, series ?? string.Empty, webPageName ?? series ?? string.Empty, webPageId);

                // Abort if a newer search has started while we were awaiting
                if (_showResultsSeq != seq || lastBrand != brand || lastSeries != series) return;

                if (searchResult.IsSuccess && searchResult.Data != null)
                {
                    OptionGroups = searchResult.Data.ToList();
                }
                else
                {
                    HandleError(searchResult.ErrorMessage, searchResult.Exception);
                }

                // Status is cleared here so the UpdateStatusText call at the end sets the count
                // text.
                Status = null;
            }

            // Initialize the FilterViewModel with option groups.
            // Option groups are only passed when there are results + brand + series context.
            if (ShowFilterPanel && !string.IsNullOrEmpty(brand) && hasSeriesContext)
            {
                // If the option lookup failed or was skipped, OptionGroups is the empty list
                // created above, so an empty array is passed.
                await FilterModel.InitializeFromOptionGroups(OptionGroups?.ToArray() ?? [], items);
            }
            else if (ShowFilterPanel)
            {
                await FilterModel.InitializeFromOptionGroups(Array.Empty<OptionGroup>(), items);
            }

            // Final stale check before writing shared status
            if (_showResultsSeq != seq || lastBrand != brand || lastSeries != series) return;
        }

        // When items is null, nothing is reloaded. This line and the visibility check below only
        // refresh status and layout for the current results.
        UpdateStatusText();

        // An open photometry preview keeps its layout. SetVisibility would otherwise close it.
        if (!ShowPhotometry)
            SetVisibility(SearchResult.Count == 0 ? MainArea.Empty : MainArea.Search);
    }

    /// <summary>
    /// Each space-separated word must appear, ignoring case, in the catalog, distribution or
    /// description. For example, "led 4000" keeps only items that contain both words somewhere. A
    /// null or empty filter returns the source list itself, not a copy.
    /// </summary>
    static internal List<SearchResultItem> FilterItems(List<SearchResultItem> source, string filter)
    {
        if (string.IsNullOrEmpty(filter))
            return source;

        var words = filter.Split(
            new[] { ' ' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return source.Where(product =>
            words.All(word =>
                product.Catalog.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                product.Distribution.Contains(word, StringComparison.OrdinalIgnoreCase) ||
                product.Description.Contains(word, StringComparison.OrdinalIgnoreCase)
            )
        ).ToList();
    }

    private void ApplyAllFilters()
    {
        // Chip filtering narrows the page results first, then the text filter narrows that set.
        // The two filters combine, and neither replaces the other.
        var source = chipFilteredResults ?? webPageResults;
        if (source == null) return;

        // Capture the currently selected item ID before we clear the collection.
        // ObservableCollection.Remove() fires a Reset event and internally clears
        // CurrentItem, which causes the ListBox to also clear SelectedItem.
        // Re-applying the selection after re-populating preserves the user's choice.
        int? previousSelectedId = selectedSearchItem?.Id;

        SearchResult.Clear();
        var filtered = FilterItems(source, searchFilter);
        SearchResult.AddRange(filtered);

        if (!ShowPhotometry)
        {
            // Visibility is only switched between grid and empty view when one of them is already
            // showing. A filter change never opens the results area from another state.
            if (ShowEmptyResult || ShowSearchGrid)
                SetVisibility(SearchResult.Count == 0 ? MainArea.Empty : MainArea.Search);
        }

        // Update the status text after every filter change
        UpdateStatusText();

        // Restore the user's catalog selection if it is still in the filtered results
        if (previousSelectedId.HasValue && previousSelectedId.Value > 0)
        {
            var restored = SearchResult.FirstOrDefault(x => x.Id == previousSelectedId.Value);
            if (restored != null)
                SelectedSearchItem = restored;
        }
    }

    /// <summary>
    /// Updates Status to the standard showing N of M text
    /// </summary>
    private void UpdateStatusText()
    {
        // Example: 40 results narrowed to 12 give "Showing 12 of 40". If nothing is filtered out,
        // the text is just "Showing 40".
        Status = SearchResult.Count == initialResultCount
            ? $"Showing {SearchResult.Count}"
            : $"Showing {SearchResult.Count} of {initialResultCount}";
    }

    /// <summary>
    /// Fired when the user selects a specific item (press button) rather than
    /// a preview -- the item is double clicked or the select button is clicked. 
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task GridItemSelected(SearchResultItem item)
    {
        if (client == null)
        {
            return;
        }

        // busy stops a second selection while one is in progress. It is reset on every path after
        // it is set to true, including failures.
        if (busy)
        {
            return;
        }

        if (item.Id <= 0)
        {
            // Nothing to do here
            return;
        }

        busy = true;

        Result<ProductResult> result = await client.GetProductData(item.Id);

        if (result.IsSuccess == true && result.Data != null && result.Data.IesFile != null)
        {
            Status = "Saving file...";

            try
            {
                // The file is written before the event is published, so subscribers always get a
                // path that already exists on disk.
                var file = await FileHelper.WriteIesDataToFile((byte[])result.Data.IesFile, item.Catalog);

                Status = null;

                eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile
                {
                    Success = true,
                    Filename = file,
                    Action = action,
                    ImageUrl = result.Data.Image,
                    DwgUrl = result.Data.Drawing,
                    RevitFamilyUrl = result.Data.RevitFamily,
                    RevitCatalog = result.Data.RevitCatalog,
                    TargetProduct = parentProductId,
                    TargetPhotometryId = targetPhotometryId,
                    SeriesUrl = result.Data.Website,
                    SpecsheetUrl = result.Data.SpecSheet,
                });

                // action, parentProductId and targetPhotometryId come from the last
                // OpenProductSearchEvent. They are sent with the event exactly as that event set
                // them.
                CloseSearch();

                userAppSettings.AddRecentProduct(item.Catalog);

                UpdateStatusText();
                busy = false;
            }
            catch (Exception ex)
            {
                HandleError("Error saving file", ex);
                busy = false;
            }
        }
        else
        {
            HandleError(result.ErrorMessage, result.Exception);
            busy = false;
        }
    }

    /// <summary>
    /// Loads photometry data for the specified search result item and
    /// displays preview results in the Filter Panel. This allows the user to browse through
    /// the list of possibilities in the DataGrid while simultaneously
    /// viewing the details for that item in the Filter Panel.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public async Task PreviewItem(SearchResultItem item)
    {
        if (client == null)
        {
            return;
        }

        if (item.Id <= 0)
        {
            ShowPhotometry = false;
            return;
        }

        // Cancel any in-flight preview before starting a new one
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var ct = _previewCts.Token;

        Result<ProductResult> result = await client.GetProductData(item.Id);

        // If a newer preview was requested while we were awaiting, bail out
        if (ct.IsCancellationRequested) return;

        // A product with no IES bytes or an empty array is handled as a failure and hides the
        // preview.
        if (result.IsSuccess == true && result.Data != null && result.Data.IesFile != null && result.Data.IesFile.Length > 0)
        {
            Status = "Getting ies file...";

            try
            {
                var definition = new ProductDefinitionFactory(data).TempDefinition(result.Data.IesFile);
                var tempFiles = new ProductFiles
                {
                    Image = result.Data.Image,
                    RevitCatalog = result.Data.RevitCatalog,
                    Website = result.Data.Website,
                    Specsheet = result.Data.SpecSheet
                };

                if (definition != null)
                {
                    // The item is selected only after its photometry has loaded, so the selection
                    // always matches the preview being shown.
                    SelectedSearchItem = item;
                    ShowPhotometry = true;

                    PhotometryChanged?.Invoke(this, (definition, tempFiles));
                }
                else
                {
                    ShowPhotometry = false;
                }

                UpdateStatusText();
            }
            catch (Exception ex)
            {
                ShowPhotometry = false;
                HandleError("Error saving file", ex);
            }
        }
        else
        {
            ShowPhotometry = false;
            HandleError(result.ErrorMessage, result.Exception);
        }
    }

    internal event EventHandler<(DomainData.Entity.Products.BaseProductDefinition definition, DomainLogic.Services.ProductFiles files)>? PhotometryChanged;

    /// <summary>
    /// Selects the SelectedSearchItem as if the user double clicked on it
    /// </summary>
    async public void SelectItem()
    {
        if (selectedSearchItem != null)
        {
            await GridItemSelected(selectedSearchItem);
        }
    }

    public void DoResetFilters()
    {
        chipFilteredResults = null;
        // Setting SearchFilter reapplies the filters right away. chipFilteredResults is cleared
        // first so this pass runs on the full page results.
        SearchFilter = string.Empty;

        // Clear checkboxes and chip panel, firing a debounced search
        // with the original brand/series — no filtered results returned
        FilterModel.ClearAll();
    }

    private void OnFiltersApplied(List<SearchResultItem> filteredItems, int total)
    {
        // When no chip is active, the list from the filter panel is ignored, and text filtering
        // runs on the full page results.
        chipFilteredResults = FilterModel.HasActiveFilters ? filteredItems : null;
        ApplyAllFilters();
    }

    private static SearchResult ToSearchResult(SearchResultItem item) => new SearchResult
    {
        Id = item.Id,
        Catalog = item.Catalog,
        Description = item.Description,
        Distribution = item.Distribution,
        BrandAcronym = item.BrandAcronym,
        WebPageId = item.WebPageId,
        WebPageName = item.WebPageName
    };

    private enum MainArea
    {
        Search,
        Panel,
        Brands,
        Empty
    }
}
