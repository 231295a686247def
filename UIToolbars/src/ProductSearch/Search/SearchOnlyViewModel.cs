/*
 * Runs a product search panel and its recommendation list. Typing more than two characters enables
 * searching. A single-word term is first looked up as web pages, and if that finds nothing a
 * catalog search is run; either result is published through ProductSearchEvent. When the feature
 * flag is on and the CSV exists, recommendations are built from the catalogs of the project's
 * products, both on navigation and when product definitions change. Errors go to ErrorStatus and
 * are logged, and a 10-second timer clears the message, while search history lives in user
 * settings and is copied into SearchHistory after each search.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using UICore;
using UICore.Events;
using Microsoft.Extensions.Logging;
using ProductSelection;
using System.Threading.Tasks;
using System.Data.Common;
using DomainData.Project;
using DomainData.Entity.Products;

namespace UIToolbars.ProductSearch.Search;

internal class SearchOnlyViewModel : BindableNaviableBase {
    private readonly IEventAggregator eventAggregator;
    private string searchText;
    private bool canSelect;
    private SearchResultItem selectedSearchItem;
    private bool showItemPanel;
    private bool showSearchGrid;
    private bool showReset;
    private readonly UserAppSettings settings;
    private readonly ProductService? client;
    private bool canSearch;
    private readonly System.Timers.Timer? timer;
    private readonly ILogger _logger;
    private bool showResultFilter;
    private List<string> searchHistory = [];
    private bool isHistoryPanelExpanded;
    private List<string>? recommended = null;
    /// <summary>
    /// Stays null when the CSV is missing, the flag is off, or construction throws;
    /// UpdateRecommendations then returns without doing anything.
    /// </summary>
    private readonly CatalogRecommender? recommender = null;
    private readonly IProjectData projectData;
    private string errorStatus = string.Empty;
    private string status = string.Empty;
    private List<Series> webPages = [];

    public SearchOnlyViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, UserAppSettings settings, ILogger logger, IProjectData data, ProductService productService) : base(regionManager) {
        _logger = logger;
        client = productService;
        // The timer is not created yet at this point, so this error message is not scheduled to be
        // cleared.
        if (client is null) {
            HandleError("Service Unavailable", null);
        }
        this.eventAggregator = eventAggregator;
        this.settings = settings;

        CloseSearchCommand = new DelegateCommand(CancelSearch);
        UpdateSearch = new DelegateCommand(() => DoSearch());

        // The 10000 ms interval is 10 seconds. The timer is not started here; only HandleError
        // starts it, and with the default AutoReset it keeps firing after that.
        timer = new System.Timers.Timer(10000);
        timer.Elapsed += Timer_Elapsed;
        SearchHistory = settings.SearchHistory;
        projectData = data;
        ShowRecommendations = FeatureFlags.ProductRecommendations ? Visibility.Visible : Visibility.Collapsed;

        string recommenderCsv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "products.csv");
        try {
            // The handler is subscribed only after the recommender is built, so a failed load or a
            // disabled flag leaves entity changes unobserved.
            if (File.Exists(recommenderCsv) && FeatureFlags.ProductRecommendations) {
                recommender = new CatalogRecommender(recommenderCsv);
                projectData.OnEntityChange += ProjectData_OnEntityChange;
            }
        } catch (Exception e) {
            _logger.LogError(e, "Error loading recommender data");
        }
    }

    /// <summary>
    /// Recommendations are refreshed only for changes that involve product definitions; other
    /// entity changes are ignored.
    /// </summary>
    private async void ProjectData_OnEntityChange(object? sender, IEntityChange e) {
        if (e.ChangeHas<BaseProductDefinition>()) {
            await UpdateRecommendations();
        }
    }

    public List<string> SearchHistory {
        get => searchHistory;
        set => SetProperty(ref searchHistory, value);
    }

    public List<string>? Recommended {
        get => recommended;
        set => SetProperty(ref recommended, value);
    }

    public List<Series> WebPages {
        get => webPages;
        set => SetProperty(ref webPages, value);
    }

    public Visibility ShowRecommendations { get; set; }

    public string? SearchText {
        get => searchText;
        set {
            SetProperty(ref searchText, value);
            // A null text compares as false. For example, "ab" gives false and "abc" gives true,
            // and spaces count toward the length.
            CanSearch = searchText?.Length > 2;
        }
    }
    public DelegateCommand CloseSearchCommand { get; private set; }
    public DelegateCommand UpdateSearch { get; private set; }
    public SearchResultItem? SelectedSearchItem {
        get => selectedSearchItem;
        set {
            SetProperty(ref selectedSearchItem, value);
            CanSelect = selectedSearchItem != null;
        }
    }
    public bool CanSelect {
        get => canSelect;
        set => SetProperty(ref canSelect, value);
    }
    public bool ShowSearchGrid {
        get => showSearchGrid;
        set {
            SetProperty(ref showSearchGrid, value);
        }
    }
    public bool ShowSearchPanel {
        get => showItemPanel;
        set {
            SetProperty(ref showItemPanel, value);
        }
    }
    public bool ShowReset {
        get => showReset;
        set {
            SetProperty(ref showReset, value);
        }
    }
    public bool CanSearch {
        get => canSearch;
        set {
            SetProperty(ref canSearch, value);
        }
    }
    public string? ErrorStatus {
        get => errorStatus;
        set => SetProperty(ref errorStatus, value);
    }
    public string? Status {
        get => status;
        set => SetProperty(ref status, value);
    }
    public bool ShowResultFilter {
        get => showResultFilter;
        set => SetProperty(ref showResultFilter, value);
    }

    public bool IsHistoryPanelExpanded {
        // Reads as false while the history is empty, whatever value was last set; a null history
        // falls through to the stored flag.
        get => SearchHistory?.Count() == 0 ? false : isHistoryPanelExpanded;
        set => SetProperty(ref isHistoryPanelExpanded, value);
    }

    private void CancelSearch() {
        // Closing the search is reported as an unsuccessful CloudIesSelectedEvent rather than
        // through a search event.
        eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile { Success = false });
    }

    public override async void OnNavigatedTo(NavigationContext navigationContext) {
        base.OnNavigatedTo(navigationContext);
        // Loads recommendations only while none are present, so returning to the view does not
        // recompute a filled list.
        if (Recommended is null || Recommended.Count == 0) {
            await UpdateRecommendations();
        }
    }

    private async Task UpdateRecommendations() {
        if (recommender is null) {
            return;
        }
        // The distinct non-empty catalog values of the project's products are the input for ten
        // recommendations.
        List<string> selected = projectData.GetEntityType<BaseProductDefinition>()
            .Where(x => !string.IsNullOrEmpty(x.Catalog))
            .Select(x => x.Catalog).Distinct().ToList();
        // All ten recommendations are used to look up web pages, but only the first five are
        // exposed in Recommended.
        List<string> fullList = recommender.RecommendProducts(selected, 10);
        WebPages = await GetWebPages(fullList);
        Recommended = [.. fullList.Take(5)];
    }

    private async Task<List<Series>> GetWebPages(List<string> matches) {
        if (client is null) {
            return [];
        }
        // Series from these two brand acronyms are never shown as recommended web pages.
        List<string> controlBrands = [ "FR", "SS" ];
        List<Series> result = [];
        List<Task<Result<Series[]>>> tasks = [];
        foreach(string item in matches) {
            // Requests start together and are awaited as a group; WhenAll keeps input order, so
            // the pages follow the recommendation order.
            tasks.Add(client.GetWebPages(item));
        }
        var searches = await Task.WhenAll(tasks);
        foreach(Result<Series[]> search in searches) {
            if (search.IsSuccess && search.Data is not null) {
                // At most one series per recommended product is kept: the first one whose brand is
                // not excluded.
                result.AddRange(
                    search.Data
                    .Where(x => !controlBrands.Contains(x.BrandAcronym))
                    .Take(1));
            }
        }
        foreach(Series series in result) {
            if (series.BrandName is not null) {
                // Keeps only the first word of the brand name, so "Acme Lighting Co" becomes
                // "Acme".
                series.BrandName = series.BrandName.Split(' ')[0];
            }
        }
        return result;
    }

    private async void DoSearch() {

        // A missing client and blank text both produce the same status message.
        if (client is null || string.IsNullOrWhiteSpace(SearchText)) {
            Status = "Product service is not initialized";
            return;
        }
        // The term is saved to history before the search runs, so it is recorded even if the
        // search fails.
        IsHistoryPanelExpanded = false;
        SaveSearchHistory(SearchText);
        Status = "Searching...";
        // A single-word term with no web-page matches, or an error, falls through to the catalog
        // search; an error message from the first attempt stays visible meanwhile.
        if (IsApplicationSearch(SearchText)) {
            var result = await DoApplicationSearch(SearchText);
            if (result.Any()) {
                Status = null;
                // Panel marks these as application results, unlike the catalog results below.
                eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData {
                    Items = result,
                    Panel = true
                });
                return;
            }
        }
        Result<List<SearchResult>> catalogResults = await client.GetCatalogSearchResults(SearchText, maxResult: 1000);
        Status = null;
        if (catalogResults.IsSuccess && catalogResults.Data is not null) {
            eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData {
                Items = [.. catalogResults.Data]
            });
        }
        else {
            HandleError(catalogResults.ErrorMessage, catalogResults.Exception);
        }
    }

    /// <summary>
    /// Searches the products of one series and publishes them along with its name, brand and
    /// web-page id, so receivers know which page they came from.
    /// </summary>
    public async Task SearchWebPages(Series? item) {
        if (client is null || item is null) {
            return;
        }
        Status = "Searching...";
        Result<List<SearchResult>> catalogResults = await client.GetWebPageResults(item.Id, maxResult: 1000);
        Status = null;
        if (catalogResults.IsSuccess && catalogResults.Data is not null) {
            eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData {
                Items = [.. catalogResults.Data],
                Series = item.Name,
                SeriesDisplayName = item.WebsiteName,
                Brand = item.BrandAcronym,
                WebPageId = item.Id,
                WebPageName = item.WebsiteName,
            });
        }
        else {
            HandleError(catalogResults.ErrorMessage, catalogResults.Exception);
        }
    }

    private void SaveSearchHistory(string term) {
        // Settings own the history list, and the property is reread from them after the term is
        // added.
        settings.AddSearchHistory(term);
        SearchHistory = settings.SearchHistory;
    }

    private static bool IsApplicationSearch(string term) {
        // For example, "ABC123" is treated as an application term and "wall sconce" goes straight
        // to the catalog search.
        return !term.Contains(' '); // a search term with no spaces is assumed to be an application
    }

    private async Task<SearchResult[]> DoApplicationSearch(string term) {
        if (client is null) {
            return [];
        }
        var webPageResults = await client.GetWebPages(term);
        if (webPageResults.IsSuccess && webPageResults.Data is not null) {
            // Only pages that have products are kept, and WebsiteId fills both Id and WebPageId.
            return [.. webPageResults.Data
                .Where(x => x.ProductCount > 0)
                .Select(x => new SearchResult {
                    Catalog = x.WebsiteName,
                    Id = x.WebsiteId,
                    Series = x.Name,
                    Manufacturer = x.BrandName,
                    BrandAcronym = x.BrandAcronym,
                    Type = ResultType.WebPage,
                    WebPageId = x.WebsiteId,
                })];
        }
        else {
            HandleError(webPageResults.ErrorMessage, webPageResults.Exception);
        }
        return [];
    }

    private void HandleError(string? msg, Exception? ex) {
        ErrorStatus = msg;
        if (timer is not null) {
            // Stopping before starting restarts the countdown, so each new error stays visible for
            // a full 10 seconds.
            timer.Stop();
            timer.Start();
        }
        _logger.LogError(ex, msg);
    }

    private void Timer_Elapsed(object? sender, ElapsedEventArgs e) {
        // Blanks the error message on each tick; because the timer is not stopped here, later
        // ticks blank it again.
        ErrorStatus = string.Empty;
    }
}
