/*
 * Loads the brand list once from the product service, without waiting, when the view model is
 * built, and exposes it as BrandData for binding. Choosing a brand only forwards it over the event
 * aggregator; BrandBrowseViewModel's subscriber builds the tree and fetches folders. Service
 * failures set ErrorStatus and are logged, and a ten-second timer clears the message. Cancelling
 * publishes an unsuccessful CloudIesFile and then navigates back.
 */
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using ProductSelection;
using System.Timers;
using Timer = System.Timers.Timer;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.Brands
{
    /// <summary>
    /// Lists brands only. Selecting a brand publishes BrandSelectEvent for the tree view to handle.
    /// </summary>
    internal class JustBrandsViewModel : BindableNaviableBase
    {
        readonly IEventAggregator eventAggregator;
        bool canSelect = false;
        SearchResultItem selectedSearchItem = null;
        bool showItemPanel = false;
        bool showSearchGrid = false;
        bool showEmptyResult = false;
        bool showReset = false;
        readonly ProductService client;
        bool canSearch = false;
        string emptyResultMessage = "No results found!";
        List<Brand> brands = [];
        string errorStatus = string.Empty;
        readonly Timer timer;
        readonly ILogger _logger;
        string status = string.Empty;        

        public JustBrandsViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, ILogger logger, ProductService productService)
            : base(regionManager)
        {
            // Assigned first because HandleError, which can run a few lines below, logs through
            // _logger.
            _logger = logger;

            client = productService;
            // With no service, GetBrands returns early and only the error is shown.
            if (client == null)
            {
                HandleError("Service Unavailable", null!);
            }

            this.eventAggregator = eventAggregator;

            CloseSearchCommand = new DelegateCommand(CancelSearch);
            // The timer is created after the possible Service Unavailable call above, so that call
            // sees timer as null and skips the restart, and its message is not cleared by the
            // timer.
            timer = new Timer(10000);
            timer.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            // Fire-and-forget load; errors surface through HandleError.
            _ = GetBrands();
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
                // CanSelect follows the selection: any non-null item enables it, and clearing the
                // selection disables it.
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

        void CloseSearch()
        {
            NavigateBack();
        }

        void CancelSearch()
        {
            //End connection (If a model file was chosen, this will be probably ignored by the application to open the model)
            eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile() { Success = false }); // End the connection
            CloseSearch();
        }

        async Task GetBrands()
        {
            if (client == null)
            {
                return; //There is nothing to do so return
            }

            Status = "Getting brands...";

            Result<List<Brand>> response = await client.GetBrands();
            // Status is cleared whether the call succeeded or failed, so the busy text never
            // outlives the request.
            Status = null!;

            if (response.IsSuccess && response.Data != null)
            {
                // A new list is built, so SetProperty sees a different reference from the current
                // list and always raises the change notification.
                BrandData = [.. response.Data];
            }
            else
            {
                HandleError(response.ErrorMessage, response.Exception);
            }
        }
        void HandleError(string msg, Exception ex)
        {
            ErrorStatus = msg;

            // Restarting the timer keeps the newest error on screen for the full 10 seconds.
            // Elapsed runs off the UI thread.
            if (timer != null)
            {
                timer.Stop();
                timer.Start();
            }
            _logger.LogError(ex, msg);
        }
        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // AutoReset is left at its default of true, so once started, the timer keeps firing
            // every ten seconds and repeatedly sets an already empty ErrorStatus until HandleError
            // restarts it.
            ErrorStatus = string.Empty;
        }

        /// <summary>
        /// The brand is passed on unchanged. The subscriber in BrandBrowseViewModel finds the tree
        /// node by Name and fetches that brand's folders on its first selection.
        /// </summary>
        public void BrandSelected(Brand brand)
        {
            //Publish that this brand was selected
            eventAggregator.GetEvent<BrandSelectEvent>().Publish(brand);
        }
    }
}
