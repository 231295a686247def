/*
 * Shows a "for you" list of product web pages that are recommended from the catalogs already in
 * the open project. On navigation it collects the project's distinct catalog numbers, asks a
 * CSV-backed recommender for up to 12 related catalogs, and then queries the product service for
 * every recommended catalog at the same time. Only the first page returned for each catalog is
 * kept and exposed through WebPages. Errors appear in ErrorStatus, which a 10-second timer clears
 * again.
 */
using DomainData.Entity.Products;
using DomainData.Project;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using ProductSelection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.ForYou
{
	internal class ForYouViewModel : BindableNaviableBase
	{
		private readonly IEventAggregator eventAggregator;
		private bool canSelect;
		private string errorStatus = string.Empty;
		private string status = string.Empty;
		private SearchResultItem? selectedSearchItem;
		private bool showItemPanel;
		private bool showSearchGrid;
		private bool showReset;
		private readonly UserAppSettings settings;
		private readonly ProductService client;
		private bool canSearch;
		/// <summary>
		/// Fires every 10 seconds once started and clears ErrorStatus each time, so an error
		/// message stays visible for at most one interval after HandleError restarts it.
		/// </summary>
		private readonly Timer timer;
		private readonly ILogger _logger;
		private List<Series> webPages = [];
		private bool showResultFilter;

		private List<string>? recommended;
		private readonly CatalogRecommender? recommender;
		private readonly IProjectData projectData;

		public ForYouViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, UserAppSettings settings, ILogger logger, IProjectData data, ProductService productService) : base(regionManager)
		{
			_logger = logger;
			client = productService;
			// HandleError runs here before the timer is created, so it only sets ErrorStatus and
			// logs.
			if (client == null)
			{
				HandleError("Service Unavailable", null);
			}
			this.eventAggregator = eventAggregator;
			this.settings = settings;
			CloseSearchCommand = new DelegateCommand(CancelSearch);
			timer = new Timer(10000);
			timer.Elapsed += Timer_Elapsed;

			var baseDir = AppDomain.CurrentDomain.BaseDirectory;
			var csvPath = Path.Combine(baseDir, "Resources", "products.csv");
			// Without Resources/products.csv under the application folder the recommender stays
			// null, so Recommended becomes null and no web pages are requested.
			if (File.Exists(csvPath))
			{
				recommender = new CatalogRecommender(csvPath);
			}
			projectData = data;
		}
		public List<Series> WebPages
		{
			get => webPages;
			set => SetProperty(ref webPages, value);
		}

		public List<string> Recommended
		{
			get => recommended;
			set => SetProperty(ref recommended, value);
		}

		public override async void OnNavigatedTo(NavigationContext navigationContext)
		{
			base.OnNavigatedTo(navigationContext);
			// Empty and repeated catalogs are dropped, so a project holding three products with
			// catalog "A" and one with no catalog yields just ["A"].
			var matches = projectData.GetEntityType<BaseProductDefinition>()
						 .Where(x => !string.IsNullOrEmpty(x.Catalog))
						 .Select(x => x.Catalog)
						 .Distinct()
						 .ToList();
			Recommended = recommender?.RecommendProducts(matches, 12);
			// The awaited result replaces WebPages only after every request has finished.
			WebPages = await GetWebPages(Recommended);
		}
		private async Task<List<Series>> GetWebPages(List<string>? matches)
		{
			// A null or empty recommendation list gives an empty page list without any service
			// call.
			if (matches == null || matches.Count == 0)
			{
				return [];
			}
			var results = new List<Series>();
			if (client == null)
			{
				_logger.LogError("ProductService client is not initialized.");
				return results;
			}
			var tasks = new List<Task<Result<Series[]>>>();
			foreach (var catalog in matches)
			{
				// The requests are started one after another without awaiting, so they all run at
				// once; Task.WhenAll returns the results in the same order as the catalogs.
				tasks.Add(client.GetWebPages(catalog));
			}

			var responses = await Task.WhenAll(tasks);

			foreach (var response in responses)
			{
				if (response.IsSuccess && response.Data != null)
				{
					// Take(1) keeps at most one page per catalog: for 3 catalogs where 2 succeed
					// with data, at most 2 pages are shown, and an empty array adds none.
					results.AddRange(response.Data.Take(1));
				}
			}
			return results;
		}

		public DelegateCommand CloseSearchCommand { get; private set; }
		public SearchResultItem? SelectedSearchItem
		{
			get => selectedSearchItem;
			set
			{
				// CanSelect follows the selection, so clearing the item also disables selection.
				SetProperty(ref selectedSearchItem, value);
				CanSelect = selectedSearchItem != null;
			}
		}
		public bool CanSelect
		{
			get => canSelect;
			set => SetProperty(ref canSelect, value);
		}

		public bool ShowSearchGrid
		{
			get => showSearchGrid;
			set { SetProperty(ref showSearchGrid, value); }
		}
		public bool ShowSearchPanel
		{
			get => showItemPanel;
			set { SetProperty(ref showItemPanel, value); }
		}
		public bool ShowReset
		{
			get => showReset;
			set => SetProperty(ref showReset, value);
		}
		public bool CanSearch
		{
			get => canSearch;
			set
			{
				SetProperty(ref canSearch, value);
			}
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
		public bool ShowResultFilter
		{
			get => showResultFilter;
			set => SetProperty(ref showResultFilter, value);
		}

		#region private methods
		private void CancelSearch()
		{
			// Publishes an unsuccessful file result, which tells subscribers that the search ended
			// with no file chosen.
			eventAggregator.GetEvent<CloudIesSelectedEvent>()
					   .Publish(new CloudIesFile { Success = false });
		}
		private void HandleError(string msg, Exception ex)
		{
			ErrorStatus = msg;
			if (timer != null)
			{
				// Stop then Start restarts the 10-second interval, so a new error is shown for the
				// full time.
				timer.Stop();
				timer.Start(); // this will fire timer elapsed event // reset the timer
			}
			_logger.LogError(ex, msg);
		}
		private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
		{
			ErrorStatus = string.Empty;
		}
		#endregion
	}
}
