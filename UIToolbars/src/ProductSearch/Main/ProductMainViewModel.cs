/*
 * Hosts the product search shell. An OpenProductSearchEvent navigates the Main region to
 * ProductMain and stores the action and target ids used by later file imports. The first
 * navigation into the view captures ProductRegion and requests the web grid, local grid and web
 * search panel there. After that, the Do* commands and the four *Active flags navigate or
 * deactivate views in that region. Any CloudIesSelectedEvent that arrives while ProductMain is the
 * active Main view navigates back, so both a file drop and a cancel close the search.
 */
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Linq;
using System.Windows;
using UICore;
using UICore.Events;
using UIToolbars.ProductSearch.SearchPanel;

namespace UIToolbars.ProductSearch.Main
{
	internal class ProductMainViewModel : BindableNaviableBase
	{
		private readonly IEventAggregator eventAggregator;

		private string? searchText;
		private bool canSelect;
		private SearchResultItem? selectedSearchItem;
		private bool showSearchGrid;
		private bool showReset;
		private readonly UserAppSettings settings;
		private GridLength leftPanelWidth;
		private bool canSearch;
		private bool showResultFilter;
		/// <summary>
		/// Stays null until the first OnNavigatedTo. The Do* commands and the BrowseActive and
		/// LocalActive setters dereference it without a check.
		/// </summary>
		private IRegion mainArea;
		private Visibility showTopBar;
		private bool browseActive;
		private bool searchActive;
		/// <summary>
		/// Filter is the tab selected when the view starts.
		/// </summary>
		private bool filterActive = true;
		private bool localActive;
		private string? errorStatus = string.Empty;
		private string? status = string.Empty;
        private ProductSearchAction.ProductAction action;
		private Guid? parentProductId;
		private Guid? targetPhotometryId=null;

		public ProductMainViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, UserAppSettings settings, ILogger logger) : base(regionManager)
		{
			this.eventAggregator = eventAggregator;
			this.settings = settings;
			CloseSearchCommand = new DelegateCommand(CancelSearch);
			DoSearch = new DelegateCommand(() =>
			{
				mainArea.RequestNavigate("SearchOnly");
			});
			DoLocal = new DelegateCommand(() =>
			{
				mainArea.RequestNavigate("LocalFolders");
			}
			);
			DoBrowse = new DelegateCommand(() =>
			{
				mainArea.RequestNavigate("BrandBrowse");
			});
			DoFilter = new DelegateCommand(() =>
			{
				mainArea.RequestNavigate("ProductFilterOnly");
			});
			DoYou = new DelegateCommand(() =>
			{
				mainArea.RequestNavigate("ForYouView");
			});
			eventAggregator.GetEvent<CloudIesSelectedEvent>().Subscribe(IesSelected);
			eventAggregator.GetEvent<OpenProductSearchEvent>().Subscribe(Open);
		}
		public GridLength LeftPanelWidth
		{
			get { return leftPanelWidth; }
			set { SetProperty(ref leftPanelWidth, value); }
		}
		private void Open(ProductSearchAction data)
		{
			// Navigation is requested before the fields are stored.
			regionManager.Regions["Main"].RequestNavigate(nameof(ProductMain));
			action = data.Action;
			parentProductId = data.TargetProduct;
			targetPhotometryId = data.TargetPhotometryId;
        }

		public override void OnNavigatedTo(NavigationContext navigationContext)
		{
			base.OnNavigatedTo(navigationContext);
			// The panel width is read from settings on every arrival, not only the first.
			LeftPanelWidth = new GridLength(settings.LeftPanelWidth, GridUnitType.Pixel);
			// Only the first arrival captures the region and requests its initial views; later
			// arrivals leave the region alone.
			if (mainArea == null)
			{
				mainArea = regionManager.Regions["ProductRegion"];
				mainArea.RequestNavigate("WebSearchGrid");
				mainArea.RequestNavigate("LocalSearchGrid");
				mainArea.RequestNavigate(nameof(WebSearchPanel));
			}
		}
		/// <summary>
		/// The four *Active flags act as a radio group. Setting an active flag to false is ignored,
		/// so a tab cannot be unchecked directly. Setting one true writes the other three fields
		/// directly, which skips their setters and navigation, and raises their change
		/// notifications. For example, with Filter active, setting LocalActive true clears
		/// filterActive and navigates to LocalSearchGrid.
		/// </summary>
		public bool BrowseActive
		{
			get { return browseActive; }
			set
			{
				if(browseActive&&(!value)) return;
				SetProperty(ref browseActive, value);
				searchActive = false;
				filterActive = false;
				localActive = false;
				RaisePropertyChanged(nameof(SearchActive));
				RaisePropertyChanged(nameof(FilterActive));
				RaisePropertyChanged(nameof(LocalActive));
				mainArea.RequestNavigate("JustBrands");
			}
		}
		public bool SearchActive
		{
			get { return searchActive; }
			set
			{
				if (searchActive && (!value)) return;
				SetProperty(ref searchActive, value);
				browseActive = false;
				filterActive = false;
				localActive = false;
				RaisePropertyChanged(nameof(BrowseActive));
				RaisePropertyChanged(nameof(FilterActive));
				RaisePropertyChanged(nameof(LocalActive));
				// Search and Filter show no region view; they deactivate everything instead of
				// navigating.
				DeactivateAllViews();
			}
		}
		public bool FilterActive
		{
			get { return filterActive; }
			set
			{
				if (filterActive && (!value)) return;
				SetProperty(ref filterActive, value);
				browseActive = false;
				searchActive = false;
				localActive = false;
				RaisePropertyChanged(nameof(BrowseActive));
				RaisePropertyChanged(nameof(SearchActive));
				RaisePropertyChanged(nameof(LocalActive));
				DeactivateAllViews();
			}
		}
		public bool LocalActive
		{
			get { return localActive; }
			set
			{
				if (localActive && (!value)) return;
				SetProperty(ref localActive, value);
				browseActive = false;
				searchActive = false;
				filterActive = false;
				RaisePropertyChanged(nameof(BrowseActive));
				RaisePropertyChanged(nameof(SearchActive));
				RaisePropertyChanged(nameof(FilterActive));
				mainArea.RequestNavigate("LocalSearchGrid");
			}
		}
		/// <summary>
		/// Returns quietly before the region is captured. Otherwise it deactivates every view over
		/// a copied list.
		/// </summary>
		private void DeactivateAllViews()
		{
			if (mainArea == null) return;
			foreach(var view in mainArea.Views.ToList())
			{
				mainArea.Deactivate(view);
			}
		}
		public string? SearchText
		{
			get { return searchText; }
			set
			{
				SetProperty(ref searchText, value);
				// Searching is enabled only for three or more characters: "ab" gives false, "abc"
				// gives true, and null compares as false.
				CanSearch = searchText?.Length > 2;
			}
		}
		public UserAppSettings Settings { get { return settings; } }
		public DelegateCommand CloseSearchCommand
		{ get; private set; }

		public DelegateCommand DoBrowse
		{ get; private set; }

		public DelegateCommand DoFilter
		{ get; private set; }
		public DelegateCommand DoSearch
		{ get; private set; }
		public DelegateCommand DoLocal
		{ get; private set; }
        public DelegateCommand DoYou
        { get; private set; }
        public SearchResultItem? SelectedSearchItem
		{
			get => selectedSearchItem;
			set
			{
				SetProperty(ref selectedSearchItem, value);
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
		public Visibility ShowTopBar
		{
			get { return showTopBar; }
			set { SetProperty(ref showTopBar, value); }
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
		public string? ErrorStatus
		{
			get { return errorStatus; }
			set { SetProperty(ref errorStatus, value); }
		}
		public string? Status
		{
			get { return status; }
			set { SetProperty(ref status, value); }
		}
		public bool ShowResultFilter
		{
			get { return showResultFilter; }
			set { SetProperty(ref showResultFilter, value); }
		}
		private void CloseSearch()
		{
			NavigateBack();
		}
		/// <summary>
		/// Does not navigate itself. IesSelected receives this same event and closes the view when
		/// ProductMain is active. Only the target product id is sent with the failure.
		/// </summary>
		private void CancelSearch()
		{
			eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(
				new CloudIesFile { Success = false,TargetProduct=parentProductId});
		}

		/// <summary>
		/// Matches the first active Main view by its type name string, so a renamed view class
		/// would stop closing here.
		/// </summary>
		private void IesSelected(CloudIesFile e)
		{
			var region = regionManager.Regions["Main"];
			if (region.ActiveViews.Any())
			{
				var activeView = region.ActiveViews.FirstOrDefault();
				if (activeView != null)
				{
					if (activeView.GetType().Name == "ProductMain")
					{
						CloseSearch();
					}
				}
			}
		}

		/// <summary>
		/// Handle files dragged onto the main area
		/// </summary>
		/// <param name="files"></param>
		public void ImportLocalFiles(string[] files)
		{
			foreach(var file in files)
			{
				// Unlike the local folder panel, only .ies is accepted here, and the file's folder
				// is not added to LocalIesFolders.
				if(file.ToLower().EndsWith(".ies"))
				{
					eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(
						new CloudIesFile
						{
                            Success = true, Filename = file, TargetProduct = parentProductId,TargetPhotometryId = targetPhotometryId,Action=action
                        }
					);
					// Stores the full file path; GetFolders in the local panel takes its directory
					// from it.
					settings.LastIesFolder = file;
				}
			}
		}
	}
}
