/*
 * Turns web search results into panel items. Search events with Panel set and Local clear become
 * one PanelItem per web result id, and all their thumbnails are fetched in one call. A single item
 * then opens straight away; several are shown as a list in ProductRegion. Opening an item fetches
 * its web page results and republishes them as a new ProductSearchEvent without setting Panel.
 * Errors set ErrorStatus, and a 10-second timer clears it.
 */
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using ProductSelection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.SearchPanel
{
	internal class WebSearchPanelViewModel : BindableNaviableBase
	{
		private readonly IEventAggregator eventAggregator;
		private readonly ProductService client;
		private readonly ILogger _logger;
		private string errorStatus;
		private string status= string.Empty;
		/// <summary>
		/// Restarted by each HandleError, so the message stays for 10 seconds after the most recent
		/// error.
		/// </summary>
		private readonly System.Timers.Timer timer;
		private List<PanelItem> panelData = [];

		public WebSearchPanelViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, ILogger logger, ProductService productService) : base(regionManager)
		{
			_logger = logger;
			this.eventAggregator = eventAggregator;
			client = productService;
			if (client == null)
			{
				System.Diagnostics.Debug.WriteLine("ProductService is null in WebSearchPanelViewModel!");
				// This runs before the timer is created, which is why HandleError checks for null.
				// A service error raised here is therefore never cleared by the timer.
				HandleError("Service Unavailable",null);
			}

			eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
			eventAggregator.GetEvent<ProductPanelEvent>().Subscribe(HandlePanelEvent);
			ReturnToPanelSearch = new DelegateCommand(NavigateBack);

			timer = new System.Timers.Timer(10000);
			timer.Elapsed += Timer_Elapsed;
		}

		public List<PanelItem> PanelData
		{
			get { return panelData; }
			set { SetProperty(ref panelData, value); }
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

		public DelegateCommand ReturnToPanelSearch
		{ get; private set; }

		/// <summary>
		/// Local results and non-panel searches are skipped. Exactly one item is opened directly,
		/// with no list shown.
		/// </summary>
		private async void HandleEvent(ProductSearchData data)
		{
			if (!data.Panel || data.Local) return;
			// Keyed by result id, so repeated ids collapse into the last one and non-web results
			// are dropped. For example, web ids 5, 5 and 7 give two items, so the list is shown.
			var panelItems = ConvertItems(data.Items);
			await GetSeriesHintImages(panelItems);
			if (panelItems.Count == 1)
			{
				await PanelItemSelected(panelItems.Values.First());
			}
			else
			{
				regionManager.Regions["ProductRegion"].RequestNavigate(nameof(WebSearchPanel));
				PanelData = [.. panelItems.Values];
			}
		}

		private async void HandlePanelEvent(ProductPanelData data)
		{
			if (data.Items == null) return;
			// An empty array is not special-cased; it shows an empty list.
			if (data.Items.Length == 1)
			{
				await PanelItemSelected(data.Items[0]);
			}
			else
			{
				regionManager.Regions["ProductRegion"].RequestNavigate(nameof(WebSearchPanel));
				PanelData = [.. data.Items];
			}
		}

		public void ListenForEvents(bool listen)
		{
			if (listen)
			{
				eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
			}
			else
			{
				eventAggregator.GetEvent<ProductSearchEvent>().Unsubscribe(HandleEvent);
			}
		}

		// Search More Button uses this
		public async Task ShowResults(ProductSearchData data)
		{
			var panelItems = ConvertItems(data.Items);
			await GetSeriesHintImages(panelItems);
			PanelData = [.. panelItems.Values];
		}

		// List for left side panel display
		private Dictionary<int, PanelItem> ConvertItems(SearchResult[] items)
		{
			var output = new Dictionary<int, PanelItem>();
			if (items == null) return output;
			foreach (var item in items)
			{
				if (item.Type == ResultType.Web)
				{
					output[item.Id] = new PanelItem
					{
						Name = item.Catalog,
						SeriesName = item.Series,
						Thumbnail = null,
						Id = item.Id,
						WebsiteName = item.Catalog,
						Brand = item.BrandAcronym,
						WebsiteId = item.WebPageId
					};
				}
			}
			return output;
		}

		/// <summary>
		/// Fills thumbnails in place on the dictionary's items. Returned ids not in the dictionary
		/// are ignored, and a failed call leaves every thumbnail null without reporting an error.
		/// </summary>
		private async Task GetSeriesHintImages(Dictionary<int, PanelItem> data)
		{
			if (data.Count == 0 || client == null) return;
			var ids = data.Keys.ToArray();
			var result = await client.GetProductImages(string.Empty, ids, 100);
			if (result.IsSuccess && result.Data != null)
			{
				foreach (var kvp in result.Data)
				{
					if (data.ContainsKey(kvp.Key))
					{
						data[kvp.Key].Thumbnail = kvp.Value;
					}
				}
			}
		}

		public async Task PanelItemSelected(PanelItem? item)
		{
			if (client == null) return;
			if (item != null)
			{
				Status = "Searching...";
				var result = await client.GetWebPageResults(item.WebsiteId, null, 1000);
				// Cleared after the request whether it succeeded or not.
				Status = null;
				if (result.IsSuccess && result.Data != null)
				{
					System.Diagnostics.Debug.WriteLine("Search completed successfully.");
					eventAggregator.GetEvent<ProductSearchEvent>().Publish(new ProductSearchData
					{
						Items = result.Data.ToArray(),
						Series = string.IsNullOrEmpty(item.SeriesName)?item.Name:item.SeriesName,
						SeriesDisplayName = item.WebsiteName,
						Brand = item.Brand,
						WebPageName = item.WebsiteName,
						WebPageId = item.WebsiteId
					});
				}
				else
				{
					System.Diagnostics.Debug.WriteLine($"Search failed: {result.ErrorMessage}");
					HandleError(result.ErrorMessage,result.Exception);
				}
				
			}
		}
		private void HandleError(string? msg,Exception? ex)
		{
			System.Diagnostics.Debug.WriteLine($"Handling error: {msg}");
			ErrorStatus = msg;
			if (timer != null)
			{
				// Stop followed by Start restarts the countdown instead of letting an earlier one
				// clear a newer message.
				timer.Stop();
				timer.Start();
			}
			_logger.LogError(ex, msg);
		}

		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			ErrorStatus = string.Empty;
		}
	}
}
