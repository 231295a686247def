/*
 * Backs the luminaire toolbar: placement commands are published through the event aggregator, the
 * catalog search runs against ProductService, and the project's placeable luminaires and schedule
 * label follow project data changes. Setting Search starts SearchProducts without awaiting it, and
 * after each await the method compares Search with the text it began with, so results from an
 * outdated search are dropped. Selecting a result fetches the product, writes its IES data to a
 * file and publishes CloudIesSelectedEvent. PlaceCommand records the active placement id, which
 * ProductSelected later sends along with the chosen luminaire. Display toggles publish
 * "luminairedisplay" drawing commands, and project settings changes are mirrored back into them
 * without publishing.
 */
using UICore.Events;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using ProductSelection;
using UICore;
using UIToolbars.ProductSearch;

namespace UIToolbars.LuminairePanel
{
    using ProductSchedule = DomainLogic.Services.ProductSchedule;
    public class LuminairesViewModel : BindableBase
    {
        private readonly IRegion mainRegion;
        private readonly IEventAggregator eventAggregator;
        private readonly DomainData.Project.IProjectData data;
        private readonly UICore.UserAppSettings settings;
        /// <summary>
        /// Can be null; the constructor and each search then report an error through HandleError
        /// instead of calling it.
        /// </summary>
        private readonly ProductService? client;
        private List<SearchResult>? searchResults;
        private string search;
        private bool showResults;
        private Visibility showNoResults;
        private Visibility showResultList;
        private Visibility showOnSurface;
        private Visibility showDisplay;
        private bool showWebs;
        private bool showLabels;
        /// <summary>
        /// Stays false until the constructor has applied defaults; until then AdjustSetting
        /// publishes nothing.
        /// </summary>
        private bool fireEvents;
        private string resultsMessage = "Enter more characters...";
        private Visibility showPlaceholder;
        private bool isLoading;
        /// <summary>
        /// Matches the format UpdateScheduleLabel produces for an empty scene name and zero
        /// luminaires.
        /// </summary>
        private string scheduleText = "Schedule (0)";
        /// <summary>
        /// Empty for the default scene, otherwise the active scene's name; it prefixes the schedule
        /// label.
        /// </summary>
        public string SceneName { get; set; } = string.Empty;
        public DelegateCommand AutoLayoutCommand { get; private set; }
        public DelegateCommand LuminaireCommand { get; private set; }
        public DelegateCommand ArrayCommand { get; private set; }
        public DelegateCommand SurfaceCommand { get; private set; }
        public DelegateCommand CenteredCommand { get; private set; }
        public DelegateCommand WallCommand { get; private set; }
        public DelegateCommand Array2PtCommand { get; private set; }
        public DelegateCommand PathCommand { get; private set; }
        public DelegateCommand ArcCommand { get; private set; }
        public DelegateCommand CircleCommand { get; private set; }
        public DelegateCommand ExplodeCommand { get; private set; }
        public DelegateCommand ProductsCommand { get; private set; }
        public DelegateCommand ScheduleCommand { get; private set; }
        /// <summary>
        /// Takes a size string: "1x4", "2x4" and "6" pick those shapes, and any other value, null
        /// included, gives the 2x2 placeholder.
        /// </summary>
        public DelegateCommand<string> PlaceholderCommand { get; private set; }

        public Visibility ShowDisplay
        {
            get { return showDisplay; }
            set
            {
                SetProperty(ref showDisplay, value);
            }
        }

        public Visibility ShowOnSurface
        {
            get { return showOnSurface; }
            set
            {
                SetProperty(ref showOnSurface, value);
            }
        }

        public string ScheduleText
        {
            get { return scheduleText; }
            set
            {
                SetProperty(ref scheduleText, value);
            }
        }

        /// <summary>
        /// Id of the last placement command run; ProductSelected sends the chosen product with this
        /// id, so it is "placeluminaire" until another placement command runs.
        /// </summary>
        private string activePlaceCommand = "placeluminaire";
        public string ActivePlaceCommand
        {
            get { return activePlaceCommand; }
            set
            {
                SetProperty(ref activePlaceCommand, value);
            }
        }

        public Visibility ShowPlaceholder
        {
            get { return showPlaceholder; }
            set
            {
                SetProperty(ref showPlaceholder, value);
            }
        }

        public bool IsLoading
        {
            get { return isLoading; }
            set
            {
                SetProperty(ref isLoading, value);
            }
        }

        /// <summary>
        /// Caps the list at 50 (a list of 80 keeps its first 50) and picks which of the list or the
        /// no-results message is visible. ShowResults then follows only whether Search has text, so
        /// a null list with Search "ab" still shows the message area.
        /// </summary>
        public List<SearchResult>? SearchResults
        {
            get { return searchResults; }
            set
            {
                if (value != null && value.Count > 50)
                    value = value.Take(50).ToList();
                SetProperty(ref searchResults, value);
                if (searchResults?.Count > 0)
                {
                    ShowResultList = Visibility.Visible;
                    ShowNoResults = Visibility.Collapsed;
                    ShowResults = searchResults?.Count > 0;
                }
                else
                {
                    ShowNoResults = Visibility.Visible;
                    ShowResultList = Visibility.Collapsed;
                }

                ShowResults = Search?.Length > 0;
            }
        }

        public bool ShowResults
        {
            get { return showResults; }
            set
            {
                SetProperty(ref showResults, value);
            }
        }
        public Visibility ShowNoResults
        {
            get { return showNoResults; }
            set
            {
                SetProperty(ref showNoResults, value);
            }
        }
        public Visibility ShowResultList
        {
            get { return showResultList; }
            set
            {
                SetProperty(ref showResultList, value);
            }
        }
        public string ResultsMessage
        {
            get { return resultsMessage; }
            set
            {
                SetProperty(ref resultsMessage, value);
            }
        }
        /// <summary>
        /// Each change, keystrokes included, starts a new search without awaiting it; overlapping
        /// searches settle by comparing Search with their own text. The search runs even when
        /// SetProperty finds the value unchanged.
        /// </summary>
        public string Search
        {
            get { return search; }
            set
            {
                SetProperty(ref search, value);
                _ = SearchProducts(search);
            }
        }

        /// <summary>
        /// Publishes only on a real change. Setting true publishes DrawingCommand
        /// "luminairedisplay" with parameters { "webs": true }.
        /// </summary>
        public bool ShowWebs
        {
            get { return showWebs; }
            set
            {
                if (showWebs != value)
                {
                    SetProperty(ref showWebs, value);
                    AdjustSetting("webs", value);
                }
            }
        }
        /// <summary>
        /// Besides publishing, the value is stored in the user app settings, which SetDefaults
        /// reads on the next construction.
        /// </summary>
        public bool ShowLabels
        {
            get { return showLabels; }
            set
            {
                if (showLabels != value)
                {
                    SetProperty(ref showLabels, value);
                    AdjustSetting("labels", value);
                    settings.ShowLuminaireLabels = showLabels;
                }
            }
        }
        private bool showRevitLuminaires = true;

        public bool ShowRevitLuminaires
        {
            get { return showRevitLuminaires; }
            set
            {
                if (showRevitLuminaires != value)
                {
                    SetProperty(ref showRevitLuminaires, value);
                    AdjustSetting("revitluminaires", value);
                }
            }
        }
        private bool showLuminaires = true;

        public bool ShowLuminaires
        {
            get { return showLuminaires; }
            set
            {
                if (showLuminaires != value)
                {
                    SetProperty(ref showLuminaires, value);
                    AdjustSetting("luminaires", value);
                }
            }
        }

        private List<LumData> projectLuminaires = new List<LumData>();

        public List<LumData> ProjectLuminaires
        {
            get { return projectLuminaires; }
            set
            {
                SetProperty(ref projectLuminaires, value);
            }
        }


        public LuminairesViewModel(IEventAggregator eventAggregator, IRegionManager regionManager, DomainData.Project.IProjectData data, UICore.UserAppSettings settings, ProductService productService)
        {
            // Assumes exists and is created at bootstrap
            this.mainRegion = regionManager.Regions["Main"];

            this.eventAggregator = eventAggregator;
            this.data = data;
            this.settings = settings;

            LuminaireCommand = new DelegateCommand(() => Luminaire());
            AutoLayoutCommand = new DelegateCommand(() => AutoLayout());
            ProductsCommand = new DelegateCommand(() => OpenProductSearch());
            ArrayCommand = new DelegateCommand(() => CreateArray());
            Array2PtCommand = new DelegateCommand(() => PlaceCommand("placearrangement2pt"));
            SurfaceCommand = new DelegateCommand(() => PlaceCommand("placeluminaireonsurface"));
            WallCommand = new DelegateCommand(() => PlaceCommand("placeluminaireonwall"));
            CenteredCommand = new DelegateCommand(() => PlaceCommand("placeluminairecentered"));
            PathCommand = new DelegateCommand(() => PlaceCommand("placearrangementpath"));
            ArcCommand = new DelegateCommand(() => PlaceCommand("placearrangementarc"));
            CircleCommand = new DelegateCommand(() => PlaceCommand("placearrangementcircle"));
            ScheduleCommand = new DelegateCommand(() => OpenSchedule());
            ExplodeCommand = new DelegateCommand(() => Explode());
            PlaceholderCommand = new DelegateCommand<string>(CreatePlaceHolder);

            client = productService;
            // HandleError sets the error text in ResultsMessage and clears the results, so the
            // panel opens showing the error.
            if (client == null) HandleError("Service Unavailable", null);
            // Rebuilds the luminaire list and schedule label whenever products or scenes change.
            data.OnEntityChange += Data_OnEntityChange;

            ShowOnSurface = Visibility.Visible;
            ShowDisplay = Visibility.Visible;
            ShowPlaceholder = Visibility.Visible;

            // SetDefaults writes backing fields directly, so no change notification or drawing
            // command is raised for the initial values.
            SetDefaults();

            fireEvents = true;

            // On each active scene change the scene name is updated and the schedule label is
            // rebuilt with it.
            eventAggregator.GetEvent<ActiveSceneEvent>().Subscribe(e =>
            {
                if (e.IsDefault)
                {
                    SceneName = string.Empty;
                }
                else
                {
                    SceneName = e.Name ?? "";
                }
                UpdateScheduleLabel();
            });
            FileHelper.CleanUpTempFiles();
        }

        /// <summary>
        /// Webs and Revit luminaire visibility come from the first ProjectSettings entity, and
        /// labels come from the user app settings. With no ProjectSettings, webs stay false and
        /// Revit luminaires keep their initializer value of true.
        /// </summary>
        private void SetDefaults()
        {
            var settings = data.GetEntityType<ProjectSettings>().FirstOrDefault();
            if (settings != null)
            {
                showRevitLuminaires = settings.ShowRevitLuminaires;
                showWebs = settings.LuminaireShowWebs;
            }
            showLabels = this.settings.ShowLuminaireLabels;
        }

        /// <summary>
        /// Its body runs through ThreadHelper.InvokeIfNecessary because it sets bound properties.
        /// Product or scene changes rebuild the list. Otherwise, a ProjectSettings change copies
        /// its toggles into the backing fields and raises notifications by hand, so the setters'
        /// AdjustSetting does not publish the values back. A change carrying both kinds only takes
        /// the first branch.
        /// </summary>
        private void Data_OnEntityChange(object? sender, IEntityChange e)
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                if (e.ChangeHas<BaseProductDefinition>() || e.ChangeHas<SceneSettings>() || e.ChangeHas<SceneDefinition>())
                {
                    ProjectLuminaires = RefeshLumList();

                    UpdateScheduleLabel();
                }
                else if (e.ChangeHas<ProjectSettings>())
                {
                    var settings = e.GetChanged().OfType<ProjectSettings>().FirstOrDefault();
                    if (settings != null)
                    {
                        showWebs = settings.LuminaireShowWebs;
                        showLabels = settings.LuminaireLabels;
                        showRevitLuminaires = settings.ShowRevitLuminaires;
                        showLuminaires = settings.ShowLuminaires;
                        RaisePropertyChanged(nameof(ShowWebs));
                        RaisePropertyChanged(nameof(ShowLabels));
                        RaisePropertyChanged(nameof(ShowRevitLuminaires));
                        RaisePropertyChanged(nameof(ShowLuminaires));
                    }
                }
            });
        }

        /// <summary>
        /// Example: scene "Level 1" with 3 luminaires gives "Level 1 Schedule (3)"; the default
        /// scene gives " Schedule (3)" with a leading space.
        /// </summary>
        private void UpdateScheduleLabel()
        {
            int count = projectLuminaires.Count;
            ScheduleText = $"{SceneName} Schedule ({count})";
        }

        private List<LumData> RefeshLumList()
        {
            var products = ProductSchedule.GetActivePlaceableLuminaires(data).ToList();
            return PrepareData(products);
        }
        /// <summary>
        /// Maps each product to a row item; LightLossFactor uses the culture's "n2" format, so 0.9
        /// becomes "LLF 0.90".
        /// </summary>
        private List<LumData> PrepareData(List<BaseProductDefinition> products)
        {
            List<LumData> lums = new List<LumData>();
            foreach (var item in products)
            {
                lums.Add(new LumData
                {
                    Id = item.Id,
                    Label = item.Label,
                    Catalog = item.Catalog,
                    Description = item.Description,
                    Manufacturer = item.Manufacturer,
                    LLF = "LLF " + item.LightLossFactor.ToString("n2")
                });
            }
            return lums;
        }

        /// <summary>
        /// Empty text clears and hides the results. Text shorter than 3 characters waits 1 second
        /// and then shows the "Enter more characters..." prompt only if Search has not changed.
        /// Typing "ab" then "abc" within that second makes the "ab" call return silently. Longer
        /// text queries the service for up to 50 matches.
        /// </summary>
        private async Task SearchProducts(string? searchText)
{
    if (string.IsNullOrEmpty(searchText))
    {
        SearchResults = null;
        ShowResults = false;
        return;
    }

    if (searchText.Length < 3)
    {
        await Task.Delay(1000);
        if (Search != searchText)
        {
            // exited stale delay
            return;
        }
        SearchResults = null;
        ResultsMessage = "Enter more characters...";
        ShowResults = true;
        return;
    }

    if (client == null) { HandleError("Search unavailable", null); return; }

    IsLoading = true;
    // Hides the result area while the request is in flight; SearchResults shows it again once
    // results arrive.
    ShowResults = false;

    var result = await client.GetFuzzyCatalogSearchResults(searchText, 50);

    // A newer text of 3 or more characters has its own request and will clear IsLoading itself; a
    // shorter or empty one sends none, so it is cleared here.
    if (Search != searchText)
    {
        // a newer search owns the results; clear loading only if it sends no request
        if (!(Search?.Length >= 3))
            IsLoading = false;
        return;
    }

    IsLoading = false;

    if (result.IsSuccess && result.Data is not null)
    {
        // Keeps only Product results. The text here has at least 3 characters, so the message is
        // "No results found!", shown only when the filtered list is empty.
        SearchResults = result.Data.Where(x => x.Type == ResultType.Product).ToList();
        ResultsMessage = searchText?.Length > 0 ? "No results found!" : "Enter more characters...";

        // Only searches that returned products are added to the search history.
        if (SearchResults?.Count > 0)
            SaveSearch(searchText);
    }
    else
    {
        HandleError(result.ErrorMessage, result.Exception);
    }
}

        private void Luminaire()
        {
            PlaceCommand("placeluminaire");
        }

        private void AutoLayout()
        {
            PlaceCommand("autolayout");
        }

        private void CreateArray()
        {
            PlaceCommand("placearrangement");
        }

        /// <summary>
        /// Goes straight to CommandFactory, so ActivePlaceCommand keeps its previous value.
        /// </summary>
        private void Explode()
        {
            CommandFactory("explode");
        }

        private void OpenSchedule()
        {
            mainRegion.RequestNavigate("ProductScheduleView");
        }

        /// <summary>
        /// Sends one setting per command as a single-entry Parameters dictionary keyed by name.
        /// </summary>
        private void AdjustSetting(string name, bool value)
        {
            if (!fireEvents)
                return;
            var args = new DrawingCommand { Id = "luminairedisplay" };
            args.Parameters = new Dictionary<string, object>() { { name, value } };
            eventAggregator.GetEvent<DrawingCommandEvent>().Publish(args);
        }

        private void CommandFactory(string id)
        {
            EventHelper.CommandFactory(eventAggregator, id);
        }

        /// <summary>
        /// The id is recorded before dispatch so that a later product pick uses the same placement
        /// mode.
        /// </summary>
        private void PlaceCommand(string id)
        {
            ActivePlaceCommand = id;
            CommandFactory(id);
        }

        /// <summary>
        /// Each case publishes one CreatePlaceholderEvent; "6" gives a 0.5 cylinder described as
        /// "Round", and every shape has height 0.5.
        /// </summary>
        private void CreatePlaceHolder(string size)
        {
            switch (size)
            {
                case "1x4":
                    eventAggregator.GetEvent<CreatePlaceholderEvent>().Publish(new PlaceholderData
                    {
                        Description = "1x4",
                        LuminaireShape = ProductShape.Rectangle,
                        LuminaireHeight = 0.5f,
                        LuminaireLength = 1f,
                        LuminaireWidth = 4f
                    });
                    break;
                case "2x4":
                    eventAggregator.GetEvent<CreatePlaceholderEvent>().Publish(new PlaceholderData
                    {
                        Description = "2x4",
                        LuminaireShape = ProductShape.Rectangle,
                        LuminaireHeight = 0.5f,
                        LuminaireLength = 2f,
                        LuminaireWidth = 4f
                    });
                    break;
                case "6":
                    eventAggregator.GetEvent<CreatePlaceholderEvent>().Publish(new PlaceholderData
                    {
                        Description = "Round",
                        LuminaireShape = ProductShape.Cylinder,
                        LuminaireHeight = 0.5f,
                        LuminaireLength = 0.5f,
                        LuminaireWidth = 0.5f
                    });
                    break;
                default:
                    eventAggregator.GetEvent<CreatePlaceholderEvent>().Publish(new PlaceholderData
                    {
                        Description = "2x2",
                        LuminaireShape = ProductShape.Rectangle,
                        LuminaireHeight = 0.5f,
                        LuminaireLength = 2f,
                        LuminaireWidth = 2f
                    });
                    break;
            }
        }

        public void OpenProductSearch()
        {
            mainRegion.RequestNavigate("ProductMain");
        }

        /// <summary>
        /// A Generic result with a catalog only narrows the search by copying its catalog into
        /// Search. Any other result clears the search, fetches the product and needs IesFile data
        /// to continue. Without it, the service error goes to HandleError.
        /// </summary>
        public async Task SearchResultSelected(SearchResult result)
        {
            if (client == null) return;

            if (result.Type == ResultType.Generic
                && !string.IsNullOrEmpty(result.Catalog))
            {
                Search = result.Catalog;
                return;
            }

            ShowResults = false;
            // Runs SearchProducts with empty text, which clears the result list before the product
            // request starts.
            Search = string.Empty;

            var apiResult = await client.GetProductData(result.Id);

            if (apiResult.IsSuccess && apiResult.Data is not null
                && apiResult.Data.IesFile is not null)
            {
                var data = apiResult.Data.IesFile;
                try
                {
                    // The event is published only when the written file exists on disk, and the
                    // catalog is recorded as a recent product right after. An exception from
                    // writing or publishing is reported as "File save error".
                    var file = await FileHelper.WriteIesDataToFile(data, result.Catalog);

                    if (System.IO.File.Exists(file))
                    {
                        eventAggregator.GetEvent<CloudIesSelectedEvent>().Publish(new CloudIesFile
                        {
                            Success = true,
                            Filename = file,
                            ImageUrl = apiResult.Data.Image,
                            DwgUrl = apiResult.Data.Drawing,
                            RevitFamilyUrl = apiResult.Data.RevitFamily,
                            RevitCatalog = apiResult.Data.RevitCatalog,
                            SpecsheetUrl = apiResult.Data.SpecSheet,
                            SeriesUrl = apiResult.Data.Website,
                        });
                    }
                    SaveProduct(result.Catalog);
                }
                catch (Exception ex)
                {
                    HandleError("File save error", ex);
                }
            }
            else
            {
                HandleError(apiResult.ErrorMessage, apiResult.Exception);
            }
        }
        private void SaveProduct(string catalog)
        {
            settings.AddRecentProduct(catalog);
        }

        private void SaveSearch(string term)
        {
            settings.AddSearchHistory (term);
        }

        /// <summary>
        /// ResultsMessage is set before SearchResults is cleared, and clearing it makes the
        /// no-results area visible, so the message appears in it. With FeatureFlags.Debug, the
        /// exception's own message replaces the text.
        /// </summary>
        private void HandleError(string? message, Exception? ex)
        {
            ResultsMessage = message ?? "Error on search";
            if (FeatureFlags.Debug && ex is not null)
            {
                ResultsMessage = ex.Message;
            }
            SearchResults = null;
        }

        /// <summary>
        /// Does nothing while luminaires are hidden. Example: after ArcCommand, picking a product
        /// publishes Id "placearrangementarc" with { "luminaire": product.Id }.
        /// </summary>
        public void ProductSelected(LumData product)
        {
            if (!ShowLuminaires)
                return;
            var args = new DrawingCommand
            {
                Id = activePlaceCommand,
                Parameters = new Dictionary<string, object>() { { "luminaire", product.Id } }
            };
            eventAggregator.GetEvent<DrawingCommandEvent>().Publish(args);
        }
    }
}
