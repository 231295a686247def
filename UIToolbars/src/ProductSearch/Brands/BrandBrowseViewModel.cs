/*
 * Drives a brand browser. At construction it fetches the brand list and builds one root tree node
 * per brand. It loads a brand's folder levels from the product service only when that brand is
 * first selected, and caches them by acronym. Selecting a node gathers the products under it into
 * panel items: a single item goes straight to a web-page search, while several are published for a
 * product panel. Results and a cancel signal leave through the event aggregator. Service failures
 * put a message in ErrorStatus that a 10 second timer clears, and Status shows progress text while
 * a call is pending.
 */
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using ProductSelection;
using System.ComponentModel;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.Brands
{
    internal class BrandBrowseViewModel : BindableNaviableBase
    {
        readonly IEventAggregator eventAggregator;
        bool canSelect = false;
        SearchResultItem selectedSearchItem = null;
        bool showItemPanel = false;
        /// <summary>
        /// Items for the product panel of the current node. It is always replaced by a new list
        /// rather than edited, so each assignment raises a change.
        /// </summary>
        List<PanelItem> panelData = [];
        bool showSearchGrid = false;
        bool showEmptyResult = false;
        bool showReset = false;
        PanelItem lastPanelItem;
        readonly ProductService client;
        /// <summary>
        /// A thumbnail whose byte length equals exactly this value is set to null in ShowProducts,
        /// so the panel gets no image for it.
        /// </summary>
        readonly int blankImageSize = 771;
        public BindingList<TreeItem> TreeData { get; set; } = [];
        bool canSearch = false;
        string emptyResultMessage = "No results found!";
        private enum MainArea { Search, Panel, Brands, Empty }
        List<Brand> brands = [];
        /// <summary>
        /// Folder levels per brand acronym, filled lazily by TreeItemSelected. Once a key is
        /// present, even with an empty array from a failed fetch, that brand is never fetched
        /// again.
        /// </summary>
        Dictionary<string, Grouping[]> brandFolders = [];
        string errorStatus = string.Empty;
        readonly Timer timer;
        readonly ILogger _logger;
        string status = string.Empty;
        bool showResultFilter = false;
        Visibility showBrands;

        public BrandBrowseViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, ILogger logger, ProductService productService) : base(regionManager)
        {
            _logger = logger;

            client = productService;
            // The timer is not created yet at this point. HandleError therefore only sets
            // ErrorStatus and logs, and this call schedules no clearing of the message.
            if (client == null)
            {
                HandleError("Service Unavailable", null!);
            }

            this.eventAggregator = eventAggregator;

            CloseSearchCommand = new DelegateCommand(CancelSearch);
            // Ten seconds, in milliseconds. AutoReset keeps its default of true, so once started
            // the timer goes on firing every 10 seconds.
            timer = new Timer(10000);
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            // Started without awaiting, so the constructor returns while brands load. brandFolders
            // is still empty at that point, so the brand nodes from CreateTreeData have no
            // children yet.
            _ = GetBrands();

            // Each BrandSelectEvent selects the root node whose brand name matches.
            eventAggregator.GetEvent<BrandSelectEvent>().Subscribe(
                async void (Brand brand) => // Async void is unusual but this is not the place for the error.  The parent should handle it.
                    await BrandSelected(brand)
                );
        }
        public List<PanelItem> PanelData
        {
            get { return panelData; }
            set { SetProperty(ref panelData, value); }
        }
        public List<Brand> BrandData
        {
            get { return brands; }
            set { SetProperty(ref brands, value); }
        }
        public DelegateCommand CloseSearchCommand { get; private set; }

        public SearchResultItem? SelectedSearchItem
        {
            get { return selectedSearchItem; }
            set
            {
                SetProperty(ref selectedSearchItem, value);
                // CanSelect follows whether an item is chosen; null gives false.
                CanSelect = selectedSearchItem != null;
            }
        }
        public bool CanSelect
        {
            get { return canSelect; }
            set { SetProperty(ref canSelect, value); }
        }
        public bool ShowSearchGrid
        {
            get { return showSearchGrid; }
            set { SetProperty(ref showSearchGrid, value); }
        }
        public bool ShowItemPanel
        {
            get { return showItemPanel; }
            set { SetProperty(ref showItemPanel, value); }
        }
        public bool ShowEmptyResult
        {
            get { return showEmptyResult; }
            set { SetProperty(ref showEmptyResult, value); }
        }
        public string EmptyResultMessage
        {
            get { return emptyResultMessage; }
            set { SetProperty(ref emptyResultMessage, value); }
        }
        public bool ShowReset
        {
            get { return showReset; }
            set { SetProperty(ref showReset, value); }
        }
        public bool CanSearch
        {
            get { return canSearch; }
            set { SetProperty(ref canSearch, value); }
        }
        public string ErrorStatus
        {
            get { return errorStatus; }
            set { SetProperty(ref errorStatus, value); }
        }
        public string Status
        {
            get { return status; }
            set { SetProperty(ref status, value); }
        }
        public bool ShowResultFilter
        {
            get { return showResultFilter; }
            set { SetProperty(ref showResultFilter, value); }
        }
        public Visibility ShowBrands
        {
            get { return showBrands; }
            set { SetProperty(ref showBrands, value); }
        }

        void CloseSearch()
        {
            NavigateBack();
        }
        /// <summary>
        /// The cancel event is published before navigating back, so subscribers see it while this
        /// view is still current.
        /// </summary>
        void CancelSearch()
        {
            //End connection (If a model file was chosen, this will be probably ignored by the application to open the model)
            eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile() { Success = false }); // End the connection
            CloseSearch();
        }
        /// <summary>
        /// Exactly one of the four areas is shown. ShowBrands is a Visibility rather than a bool,
        /// so hidden means Collapsed.
        /// </summary>
        void SetVisibility(MainArea area)
        {
            ShowSearchGrid = area == MainArea.Search;
            ShowItemPanel = area == MainArea.Panel;
            ShowBrands = area == MainArea.Brands ? Visibility.Visible : Visibility.Collapsed;
            ShowEmptyResult = area == MainArea.Empty;
        }
        async Task GetBrands()
        {
            if (client == null)
            {
                return; //There is nothing to do so return
            }

            Status = "Getting brands...";

            Result<List<Brand>> response = await client.GetBrands();
            // Status is cleared whether the call succeeded or failed.
            Status = null!;

            if (response.IsSuccess && response.Data != null)
            {
                BrandData = [.. response.Data];
                // CreateTreeData appends to TreeData without clearing it first.
                CreateTreeData();
            }
            else
            {
                HandleError(response.ErrorMessage, response.Exception);
            }
        }
        void HandleError(string msg, Exception ex)
        {
            ErrorStatus = msg;

            if (timer != null)
            {
                // Stop then Start restarts the countdown, so the message stays for a full 10
                // seconds after the latest error. For example, errors at 0 s and 7 s are cleared
                // at 17 s.
                timer.Stop();
                timer.Start();
            }
            _logger.LogError(ex, msg);
        }
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Without a SynchronizingObject, System.Timers.Timer raises Elapsed on a thread-pool
            // thread, so this setter runs off the UI thread.
            ErrorStatus = string.Empty;
        }
        /// <summary>
        /// Returns the brand's level 2 folders, or an empty array when there is no client or the
        /// call fails.
        /// </summary>
        async Task<Grouping[]> GetFolders(string brandAcronym)
        {
            if (client == null)
            {
                Status = "Client not created";
                return [];
            }

            Status = "Getting folders...";

            //Get the level of folders that are under the brands
            Result<List<Grouping>> response = await client.GetBrandFolders(brandAcronym);

            Status = null!;

            if (response.IsSuccess && response.Data != null)
            {
                return [.. response.Data];
            }
            else
            {
                HandleError(response.ErrorMessage, response.Exception);
            }
            // TreeItemSelected caches this empty result, so after a failure the brand shows no
            // folders.
            return [];
        }
        void CreateTreeData()
        {
            // One root node per brand. Its children come from brandFolders and are empty unless
            // that brand's folders are already cached.
            foreach (Brand b in brands)
            {
                TreeItem bn = new()
                {
                    Name = b.Name,
                    Brand = b,
                    Description = b.Description,
                };
                bn.Children.AddRange(FillInBrandNode(b));
                TreeData.Add(bn);
            }
        }
        /// <summary>
        /// Builds three levels under a brand: level 2 folders, then level 3 subfolders holding
        /// their series, then series attached directly to a level 2 folder. An acronym that is null
        /// or not cached gives an empty list.
        /// </summary>
        List<TreeItem> FillInBrandNode(Brand brandInfo)
        {
            List<TreeItem> folders = [];
            if (brandInfo.Acronym != null && brandFolders.ContainsKey(brandInfo.Acronym))
            {
                foreach (Grouping level2 in brandFolders[brandInfo.Acronym])
                {                    
                    TreeItem folderN = new() { Name = level2.Name, Grouping = level2 };
                    folders.Add(folderN);
                    //Add level 3 (subgrouping)
                    if (level2.SubGrouping != null)
                    {
                        foreach (Grouping level3 in level2.SubGrouping)
                        {
                            TreeItem subFolderN = new() { Name = level3.Name, Grouping = level3 };
                            if (level3.Series != null)
                            {
                                // Distinct is applied only to level 3 series; level 2 series below
                                // are added as they come.
                                foreach (Series series3 in level3.Series.Distinct())
                                {
                                    subFolderN.Children.Add(new TreeItem() { Name = series3.WebsiteName, Series = series3 });
                                }
                            }
                            
                            // Subfolders are added before the level 2 series, so they come first
                            // among a folder's children.
                            folderN.Children.Add(subFolderN);
                        }
                    }
                    //Add level 2 (series)
                    if (level2.Series != null)
                    {
                        foreach (Series series in level2.Series)
                        {
                            TreeItem seriesN = new() { Name = series.WebsiteName, Series = series };
                            folderN.Children.Add(seriesN);
                        }
                    }
                }
            }
            return folders;
        }
        public async Task BrandSelected(Brand brand)
        {
            //Select the node
            foreach (TreeItem item in TreeData)
            {
                // Matches by name, not by reference, and stops at the first match.
                if (item.Brand != null && item.Brand.Name == brand.Name)
                {
                    await TreeItemSelected(item);
                    // This is set after TreeItemSelected, which toggles Expanded, so the node
                    // always ends expanded. A collapsed node is toggled open and stays open; an
                    // open node is toggled shut and then set open again.
                    item.Expanded = true;
                    return;
                }
            }
        }
        public async Task TreeItemSelected(TreeItem item)
        {
            // The panel is shown and emptied first, so old items are not visible while folders
            // load.
            SetVisibility(MainArea.Panel);
            ShowResultFilter = false;

            PanelData = [];
            //See if the acronym exists
            if (item.Brand != null && item.Brand.Acronym != null && !brandFolders.ContainsKey(item.Brand.Acronym))
            {
                // First selection of a brand: fetch its folders and cache the result, even an
                // empty one.
                Grouping[] level = await GetFolders(item.Brand.Acronym);
                brandFolders[item.Brand.Acronym] = level;
                //Get the folder node
                foreach (TreeItem node in TreeData)
                {
                    // Finds the root node again by brand name and appends the folder nodes to it.
                    // This is usually the same node as item.
                    if (node.Brand != null && node.Brand.Name == item.Brand.Name)
                    {                        
                        node.Children.AddRange(FillInBrandNode(item.Brand));
                        break;
                    }
                }
            }
            //Return the data
            PanelData = [.. ShowProducts(item)];
            // Exactly one product skips the panel and searches at once. Otherwise the list, even
            // an empty one, goes out through ProductPanelEvent.
            if (PanelData.Count == 1)
            {
                await PanelItemSelected(PanelData[0]);
            }
            else
            {
                eventAggregator.GetEvent<ProductPanelEvent>().Publish(new() { Items = [.. PanelData] });
            }

            //Select the node
            item.Selected = true;
            // Toggles, so selecting the same node again collapses it.
            item.Expanded = !item.Expanded;
        }
        /// <summary>
        /// Recursive. A node's result lists its children's items first, then the series in its
        /// grouping, then its own series.
        /// </summary>
        List<PanelItem> ShowProducts(TreeItem item)
        {
            //Show all of the products in this node (including the child nodes)
            List<PanelItem> data = [];
            if (item.Children != null)
            {
                foreach (TreeItem t in item.Children)
                {
                    data.AddRange(ShowProducts(t));                    
                }
            }
            if (item.Grouping != null && item.Grouping.Series != null)
            {
                PanelItem pi;
                foreach (Series series in item.Grouping.Series)
                {
                    // The image is nulled on the Series object itself, so later calls and other
                    // nodes sharing it see null too.
                    if (series.ImageData != null && series.ImageData.Length == blankImageSize)
                    {
                        series.ImageData = null!;
                    }
                    pi = new()
                    {
                        Name = series.Name,
                        Thumbnail = series.ImageData,
                        Id = series.Id,
                        WebsiteName = series.WebsiteName,
                        Brand = series.BrandAcronym,
                        WebsiteId = series.WebsiteId,
                    };
                    data.Add(pi);
                }
            }            
            if (item.Series != null)
            {
                // Same blank-size rule as above, applied to a series leaf node.
                if (item.Series.ImageData != null && item.Series.ImageData.Length == blankImageSize)
                {
                    item.Series.ImageData = null!;
                }
                PanelItem panelItem = new()
                { 
                    Name = item.Series.Name,
                    Thumbnail = item.Series.ImageData,
                    Id =item.Series.Id,
                    WebsiteId = item.Series.WebsiteId,
                    WebsiteName = item.Series.WebsiteName,
                    Brand = item.Series.BrandAcronym
                };
                data.Add(panelItem);                
            }
            //Remove duplicates
            data = [.. data.GroupBy(x => x.Name).Select(x => x.First())];
            // data now holds one item per Name, keeping the first in the order above. For example,
            // a series reached both through a series child node and through its grouping's Series
            // list appears once, taken from the child.
            return data;
        }        

        public async Task PanelItemSelected(PanelItem item)
        {
            if (client == null)
            {
                return; //There is nothing to do so return
            }

            // A null item is ignored and Status is left unchanged.
            if (item != null)
            {
                ShowResultFilter = false;
                lastPanelItem = item;
                Status = "Searching...";

                // Looks up results by the item's WebsiteId; the item's Name, Brand and WebsiteName
                // only label what is published.
                Result<List<SearchResult>> response = await client.GetWebPageResults(item.WebsiteId, null, 1000);
                Status = null!;
                if (response.IsSuccess && response.Data != null)
                {
                    // On success, the results are published with the series, brand and web page
                    // labels for ProductSearchEvent subscribers.
                    eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData() 
                    { 
                        Items = [..response.Data], 
                        Series = item.Name, 
                        Brand = item.Brand, 
                        WebPageName = item.WebsiteName,                        
                        WebPageId = item.WebsiteId
                    });
                }
                else
                {
                    HandleError(response.ErrorMessage, response.Exception);
                }                
            }
        }        
    }
}
