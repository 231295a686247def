/*
 * Lists the photometric files (.ies) and product packages (.prodpkg) in the top level of a local
 * folder, lets the user narrow them with a text filter and publishes the chosen files. The folder
 * comes from the most recently used entry in the settings at construction, or from a local
 * ProductSearchEvent later. Each scan rebuilds the full list, webPageResults, from which
 * SearchResult is refilled whenever the filter changes. A FileSystemWatcher adds new or renamed
 * files of either type as they appear. Open records the action and targets that every published
 * selection carries, and it also decides whether packages may be listed.
 */
using DomainData.Entity.Products;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic.Services;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Timers;
using Timer = System.Timers.Timer;
using UICore;
using UICore.Events;

namespace UIToolbars.ProductSearch.Local
{
	internal class LocalSearchViewModel : BindableNaviableBase
	{
		/// <summary>
		/// Only Search and Empty switch a view on in SetVisibility; Panel and Brands hide both the
		/// grid and the empty message.
		/// </summary>
		private enum MainArea { Search, Panel, Brands, Empty }

		private readonly ILogger _logger;
		private readonly IEventAggregator eventAggregator;
		private readonly IProjectData data;
		private readonly IUiDispatcher _uiDispatcher;

		private bool canSelect;


		private List<FolderItem> selectedSearchItem;
		private bool showSearchGrid;
		private bool showEmptyResult;
		private string emptyResultMessage = "No results found!";
		private string errorStatus = string.Empty;
		private string status = string.Empty;
		private string searchFilter = string.Empty;
		private readonly Timer timer;
		/// <summary>
		/// Full, unfiltered scan result; SearchResult only ever holds the part of it that matches
		/// SearchFilter.
		/// </summary>
		private List<FolderItem> webPageResults;
		private bool showResultFilter;

		private FileSystemWatcher? _fileWatcher;
		private string? _currentDirectory;
		/// <summary>
		/// False while the search targets a sub-product; packages are then left out of scans and
		/// ignored by the watcher.
		/// </summary>
		private bool allowProdPkgSelection = true;

		internal ProductSearchAction.ProductAction Action { get; set; }
		internal Guid? ParentProductId { get; set; }
		internal Guid? TargetPhotometryId { get; set; }
		internal event EventHandler<BaseProductDefinition>? PhotometryChanged;
		public ObservableCollection<FolderItem> SearchResult { get; set; } = [];
		private bool showPhotometry = true;
		public LocalSearchViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, ILogger logger,
			IProjectData data, UserAppSettings settings, IUiDispatcher? uiDispatcher = null) : base(regionManager)
		{
			_logger = logger;
			this.eventAggregator = eventAggregator;
			this.data = data;
			_uiDispatcher = uiDispatcher ?? new WpfUiDispatcher();

			CloseSearchCommand = new DelegateCommand(CloseSearch);
			Select = new DelegateCommand(SelectItem);
			ReturnToPanelSearch = new DelegateCommand(CloseSearch);

			// Region and default view used by NavigateBack when the search is closed.
			NavigationRegion = nameof(GraphicsUI.RegionNames.ProductRegion);
			NavigationDefault = nameof(GraphicsUI.ViewNames.ProductFilterOnly);
			
			timer = new Timer(10000);
			timer.Elapsed += Timer_Elapsed;

			// ProductSearchEvent is subscribed here, and ListenForEvents(true) subscribes only when
			// HandleEvent is not already subscribed, so one Unsubscribe(HandleEvent) removes it.
			this.eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
			eventAggregator.GetEvent<OpenProductSearchEvent>().Subscribe(Open);
			ListenForEvents(true);
			InitialDirectory(settings);
		}

		public void ListenForEvents(bool listen)
		{
			if (listen)
			{
				// Contains guards against a second subscription, so handlers never run twice for
				// one event.
				if (!eventAggregator.GetEvent<ProductSearchEvent>().Contains(HandleEvent))
				{
					eventAggregator.GetEvent<ProductSearchEvent>().Subscribe(HandleEvent);
				}
			}
			else
			{
				eventAggregator.GetEvent<ProductSearchEvent>().Unsubscribe(HandleEvent);
			}
		}
		private void Open(ProductSearchAction data)
		{
			Action = data.Action;
			ParentProductId = data.TargetProduct;
			TargetPhotometryId = data.TargetPhotometryId;
			// Rescanning afterwards makes the new package rule take effect at once, for example
			// dropping .prodpkg files when the target is a sub-product.
			allowProdPkgSelection = AllowsProdPkgSelection(data);
			if (_currentDirectory != null)
			{
				ShowSearchResults(_currentDirectory);
			}
		}
		private void HandleEvent(ProductSearchData data)
		{
			// Only local searches that name a folder are handled here; panel searches are ignored.
			if (data.Panel || !data.Local || data.Directory == null)
			{
				return;
			}
			RegionManager.Regions[nameof(GraphicsUI.RegionNames.ProductRegion)].RequestNavigate(nameof(GraphicsUI.ViewNames.LocalSearchGrid));
			_currentDirectory = data.Directory;
			ShowSearchResults(data.Directory);
			WatchDirectory(data.Directory);
		}
		private void InitialDirectory(UserAppSettings settings)
		{
			// The folder with the highest stored value wins; with no stored folders FirstOrDefault
			// gives a pair whose Key is null, so nothing is scanned.
			var recent = settings.LocalIesFolders.OrderByDescending(x => x.Value).FirstOrDefault();
			if (recent.Key != null)
			{
				_currentDirectory = recent.Key;
				ShowSearchResults(recent.Key);
				WatchDirectory(recent.Key);
			}
		}
		public string SearchFilter
		{
			get => searchFilter;
			set
			{
				SetProperty(ref searchFilter, value);
				// Every change of the filter text rebuilds the visible list at once.
				FilterWebPageResults(searchFilter);
			}
		}

		public DelegateCommand CloseSearchCommand { get; private set; }
		public DelegateCommand Select { get; private set; }
		public DelegateCommand ReturnToPanelSearch { get; private set; }

		public List<FolderItem> SelectedItems
		{
			get => selectedSearchItem;
			set
			{
				SetProperty(ref selectedSearchItem, value);
				// An empty selection list also disables selection, not just a null one.
				CanSelect = selectedSearchItem != null && selectedSearchItem.Any();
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
		public bool ShowEmptyResult
		{
			get => showEmptyResult;
			set { SetProperty(ref showEmptyResult, value); }
		}
		public string EmptyResultMessage
		{
			get => emptyResultMessage;
			set { SetProperty(ref emptyResultMessage, value); }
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
		public bool ShowPhotometry
		{
			get => showPhotometry;
			set => SetProperty(ref showPhotometry, value);
		}

		#region private methods
		private void CloseSearch()
		{
			NavigateBack();
		}
		private void SetVisibility(MainArea area)
		{
			ShowSearchGrid = area == MainArea.Search;
			ShowEmptyResult = area == MainArea.Empty;
		}
		private void HandleError(string msg, Exception ex)
		{
			ErrorStatus = msg;
			if (timer != null)
			{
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
		private void WatchDirectory(string directory)
		{
			// Stop watching the old one
			if (_fileWatcher != null)
			{
				_fileWatcher.EnableRaisingEvents = false;
				// The old watcher is disabled and disposed before a new one is created, so events
				// from the previous folder stop arriving.
				_fileWatcher.Created -= OnIesFileCreated;
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}

			if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
				return;

			// The watcher sees every file name in the top level only; OnIesFileCreated filters by
			// extension, and renames are handled like creations so a file renamed to .ies is
			// picked up as well.
			_fileWatcher = new FileSystemWatcher(directory, "*.*")
			{
				NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime
			};
			_fileWatcher.Created += OnIesFileCreated;
			_fileWatcher.Renamed += OnIesFileCreated;
			_fileWatcher.EnableRaisingEvents = true;
		}
		private void ShowSearchResults(string directory)
		{
			SearchResult.Clear();
			webPageResults?.Clear();  // <-- clear existing results
			if (webPageResults == null)
			{
				webPageResults = new List<FolderItem>();
			}

			// Setting the filter to empty runs FilterWebPageResults on the list that was just
			// cleared, so the grid is blank while the scan runs.
			SearchFilter = string.Empty;

			ShowResultFilter = true;
			SetVisibility(MainArea.Search);

			if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			{
				// A missing folder shows the empty message with the folder-specific text instead
				// of scanning.
				ShowEmptyResult = true;
				EmptyResultMessage = "No photometric files found!";
				return;
			}

			var factory = new ProductDefinitionFactory(data);

			var iesFiles = Directory.GetFiles(directory, "*.ies", SearchOption.TopDirectoryOnly);
			// Packages are only listed when allowed; otherwise an empty array keeps the
			// concatenation below simple.
			var prodPkgFiles = allowProdPkgSelection
				? Directory.GetFiles(directory, "*.prodpkg", SearchOption.TopDirectoryOnly)
				: Array.Empty<string>();
			var resultsArray = iesFiles.Concat(prodPkgFiles).ToArray();
			if (resultsArray != null)
			{
				ShowEmptyResult = false;
				Status = $"Showing {resultsArray.Count()}";
				foreach (var photometricFile in resultsArray)
				{
					try
					{
						// Create a temporary product definition for extracting the metadata
						var productFiles = BuildProductFiles(photometricFile);
						var tempProduct = factory.TempDefinition(productFiles);
						// Files for which the factory returns no definition are skipped silently.
						if (tempProduct == null)
							continue;

						var hasValidIesFiles = tempProduct.GetProperties<IesPhotometricData>()
							.Any(p => p.Valid);

						// A package is kept even when it has no valid IES data, while a plain .ies
						// file needs at least one valid IES entry: with a.ies valid, b.ies invalid
						// and c.prodpkg listed, a and c are shown.
						if (productFiles.ProdPkgFile == null && !hasValidIesFiles)
							continue;

						var item = new FolderItem
						{
							Filepath = photometricFile,
							Catalog = tempProduct.Catalog,
							Description = tempProduct.Description,
							Distribution = Path.GetFileNameWithoutExtension(photometricFile),
							Manufacturer = tempProduct.Manufacturer
						};

						webPageResults.Add(item);
					}
					catch (Exception ex)
					{
						// A failing file is logged and skipped, and the remaining files are still
						// scanned.
						_logger.LogError(ex, "Error processing file: {File}", photometricFile);
					}
				}

				// nothing is currently filtered
				SearchResult.AddRange(webPageResults);
			}

			Status = string.Empty;

			// After the scan the empty message replaces the grid when no file survived.
			SetVisibility(SearchResult.Count == 0 ? MainArea.Empty : MainArea.Search);
		}

		internal static List<FolderItem> FilterItems(List<FolderItem> source, string filter)
		{

			if (string.IsNullOrEmpty(filter))
			{
				// An empty filter returns the source list itself, not a copy.
				return source;
			}
			// Every space-separated word has to occur, ignoring case, in at least one of catalog,
			// description, distribution or manufacturer; "led 4000" matches catalog "LED-20" with
			// description "4000K". Two spaces in a row produce an empty word, which matches every
			// item.
			var tokens = filter.Split(' ');
			return [.. source.Where(product => tokens.All(word =>product.Catalog.Contains(word, StringComparison.OrdinalIgnoreCase) || product.Description.Contains(word, StringComparison.OrdinalIgnoreCase) || product.Distribution.Contains(word, StringComparison.OrdinalIgnoreCase) || product.Manufacturer.Contains(word, StringComparison.OrdinalIgnoreCase)))];
		}
		private void FilterWebPageResults(string filterString)
		{
			if (webPageResults != null)
			{
				SearchResult.Clear();
				SearchResult.AddRange(FilterItems(webPageResults, filterString));
				// Visibility is only updated when the grid or the empty message is already shown,
				// so filtering never brings back a hidden view.
				if (ShowEmptyResult || ShowSearchGrid)
				{
					SetVisibility(SearchResult.Count == 0 ? MainArea.Empty : MainArea.Search);
				}
			}
		}

		public void GridItemSelected(List<FolderItem> items)
		{
			foreach (var item in items)
			{
				if (item.Filepath != null)
				{
					// One event is published per selected item that has a path, each carrying the
					// action and target ids stored by the last Open.
					eventAggregator.GetEvent<CloudIesSelectedEvent>()
						.Publish(new CloudIesFile
						{
							Success = true,
							Filename = item.Filepath,
							Action = Action,
							TargetProduct = ParentProductId,
							TargetPhotometryId = TargetPhotometryId
						});
				}
			}
		}
		public void PreviewItem(string filePath)
		{
			Status = "Getting ies file...";
			try
			{

				// Fire the event to notify subscribers that the photometry has changed
				if (filePath != null)
				{
					var factory = new ProductDefinitionFactory(data);
					var tempProduct = factory.TempDefinition(BuildProductFiles(filePath));
					if (tempProduct != null)
					{
						// Subscribers get the temporary definition, or null when none could be
						// built or no path was given, so they can clear their preview.
						PhotometryChanged?.Invoke(this, tempProduct);
					}
					else
					{
						PhotometryChanged?.Invoke(this, null);
					}
				}
				else
				{
					PhotometryChanged?.Invoke(this, null);
				}
				Status = string.Empty;
			}
			catch (Exception ex)
			{
				// On failure Status keeps its "Getting" text and the error is shown for 10
				// seconds.
				HandleError("Error saving file", ex);
			}
		}
		public void SelectItem()
		{
			if (SelectedItems != null)
			{
				GridItemSelected(SelectedItems);
			}
		}
		private void OnIesFileCreated(object sender, FileSystemEventArgs e)
		{

			var extension = Path.GetExtension(e.FullPath);
			// Watcher events arrive on a background thread; other extensions are ignored here,
			// before any work is passed to the UI thread.
			if (!string.Equals(extension, ".ies", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(extension, ".prodpkg", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			if (string.Equals(extension, ".prodpkg", StringComparison.OrdinalIgnoreCase) &&
				!allowProdPkgSelection)
			{
				return;
			}

			// The lists are changed on the UI thread, since SearchResult is bound to the view.
			_uiDispatcher.Invoke(() =>
			{
				if (webPageResults != null)
				{
					// Paths are compared exactly, so a rename event for a file that is already
					// listed adds nothing.
					bool alreadyExists = webPageResults.Any(f => f.Filepath == e.FullPath);

					if (!alreadyExists)
					{
						try
						{
							var factory = new ProductDefinitionFactory(data);
							var productFiles = BuildProductFiles(e.FullPath);
							var tempProduct = factory.TempDefinition(productFiles);

							if (tempProduct != null)
							{
								var hasProdPkg = productFiles.ProdPkgFile != null;
								var validIesFiles = tempProduct.GetProperties<IesPhotometricData>();
								if (!hasProdPkg && !validIesFiles.Any(p => p.Valid))
								{
									return;
								}
								var item = new FolderItem
								{
									Filepath = e.FullPath,
									Catalog = tempProduct.Catalog,
									Description = tempProduct.Description,
									Distribution = Path.GetFileNameWithoutExtension(e.FullPath),
									Manufacturer = tempProduct.Manufacturer
								};
								webPageResults.Add(item);
								// The current filter is applied again so the new file only appears
								// when it matches.
								FilterWebPageResults(SearchFilter);
							}
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, "Error processing file: {Path}", e.FullPath);
							// fallback: just refresh everything
							ShowSearchResults(Path.GetDirectoryName(e.FullPath) ?? "");
						}
					}
				}
			});
		}

		private static ProductFiles BuildProductFiles(string filePath)
		{
			// The extension test ignores case, so ".PRODPKG" is treated as a package; every other
			// path is passed to ProductFiles as a photometric file.
			if (string.Equals(Path.GetExtension(filePath), ".prodpkg", StringComparison.OrdinalIgnoreCase))
			{
				return new ProductFiles { ProdPkgFile = filePath };
			}

			return new ProductFiles(filePath);
		}

		private static bool AllowsProdPkgSelection(ProductSearchAction data)
		{
			return !data.TargetIsSubProduct;
		}
	}
}
