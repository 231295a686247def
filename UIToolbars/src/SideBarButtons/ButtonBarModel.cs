/*
 * View model for the side button bar that turns button commands either into navigation of the
 * "Main" region or into published events. Navigation commands pass a view type name to
 * SetActiveTab, and drawing commands publish a DrawingCommandEvent carrying a fixed string id
 * through CommandFactory. It watches the region's active views to expose the current view's type
 * name, and listens for audit and notification events to expose counts and a bubble visibility for
 * binding. Returning to Revit first asks for confirmation, then publishes a send command and
 * requests that the application close.
 */
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.Logging;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using UICore;
using UICore.Events;

namespace UIToolbars.SideBarButtons
{
  public class ButtonBarModel : BindableBase
  {
    private readonly IEventAggregator eventAggregator;
    private readonly IDialogService dialogService;
    private readonly IRegion mainRegion;
    private readonly ILogger logger;

    public DelegateCommand ProjectCommand { get; private set; }
    public DelegateCommand LuminaireCommand { get; private set; }
    public DelegateCommand MaterialCommand { get; private set; }
    public DelegateCommand SettingsCommand { get; private set; }
    public DelegateCommand ScenesCommand { get; private set; }
    public DelegateCommand ProductSearchCommand { get; private set; }
    public DelegateCommand ReturnToRevit { get; private set; }
    public DelegateCommand DebugCommand { get; private set; }
    public DelegateCommand ResultsCommand { get; private set; }
    public DelegateCommand PowerCommand { get; private set; }
    public DelegateCommand FileCommand { get; private set; }
    public DelegateCommand GridLuminaireCommand { get; private set; }
    public DelegateCommand RevitCommand { get; private set; }
    public DelegateCommand BridgeStartup { get; private set; }
    public DelegateCommand RenderOutput { get; private set; }
    public DelegateCommand HelpCommand { get; private set; }
    public DelegateCommand CreateArchive { get; private set; }
    public DelegateCommand OpenArchive { get; private set; }
    public DelegateCommand OpenLegacy { get; private set; }

    private bool showImport = true;
    public bool ShowImport
    {
      get => showImport;
      set => SetProperty(ref showImport, value);
    }

    /// <summary>
    /// Starts as the designer view's name so bindings have a value before the region reports any
    /// active view.
    /// </summary>
    private string activeViewName = nameof(Views.DesignerView);
    private Visibility showNotificationBubble = Visibility.Collapsed;

    public ButtonBarModel(IEventAggregator eventAggregator,
                          IRegionManager regionManager,
                          IDialogService dialogService,
                          ILogger logger)
    {
      this.dialogService = dialogService;
      this.eventAggregator = eventAggregator;
      this.logger = logger;
      // A region named "Main" has to be registered when this model is constructed, because its
      // ActiveViews collection is hooked straight away.
      mainRegion = regionManager.Regions["Main"];
      mainRegion.ActiveViews.CollectionChanged += ActiveViews_CollectionChanged;

      // These commands each map to a fixed id string; whatever handles DrawingCommandEvent decides
      // what each id does.
      FileCommand = new DelegateCommand(EngineOutputFolder);
      GridLuminaireCommand = new DelegateCommand(GridLuminaireJson);
      RevitCommand = new DelegateCommand(RevitOutputBin);
      BridgeStartup = new DelegateCommand(() => CommandFactory("bridgestartup"));
      RenderOutput = new DelegateCommand(() => CommandFactory("parserenderoutput"));

      ProjectCommand = new DelegateCommand(ShowProject);
      LuminaireCommand = new DelegateCommand(ShowSchedule);
      ResultsCommand = new DelegateCommand(ShowCalcResults);
      MaterialCommand = new DelegateCommand(ShowMaterials);
      PowerCommand = new DelegateCommand(() => SetActiveTab(nameof(Views.PowerSchedule)));
      DebugCommand = new DelegateCommand(() => SetActiveTab(nameof(Views.DebugView)));
      ScenesCommand = new DelegateCommand(() => SetActiveTab(nameof(Views.SceneView)));
      HelpCommand = new DelegateCommand(() => SetActiveTab(nameof(Views.HelpView)));
      // Product search is not a tab: it publishes an event with a new default payload instead of
      // navigating.
      ProductSearchCommand = new DelegateCommand(() => eventAggregator.GetEvent<OpenProductSearchEvent>().Publish(new()));
      ReturnToRevit = new DelegateCommand(ConfirmRevit);

      CreateArchive = new DelegateCommand(() => CommandFactory("savearchive"));
      OpenArchive = new DelegateCommand(() => CommandFactory("openarchive"));
      OpenLegacy = new DelegateCommand(() => CommandFactory("openlegacy"));

      SettingsCommand = new DelegateCommand(ShowSettings);
      // Default Prism subscription options are used, so the handlers run on the publisher's
      // thread.
      eventAggregator.GetEvent<AuditChangedEvent>().Subscribe(AuditsChanged);
      eventAggregator.GetEvent<NotificationCountEvent>().Subscribe(NotificationChange);
      // Feature flags are read once, at construction; later changes to FeatureFlags do not update
      // these properties.
      ShowImport = FeatureFlags.Import;
      ShowDebugButtons = FeatureFlags.Debug ? Visibility.Visible : Visibility.Collapsed;
    }

    private Visibility showDebugButtons;
    public Visibility ShowDebugButtons
    {
      get => showDebugButtons;
      set => SetProperty(ref showDebugButtons, value);
    }

    private int? productAuditCount;
    public int? ProductAudit
    {
      get => productAuditCount;
      set => SetProperty(ref productAuditCount, value);
    }

    private int? materialAuditCount;
    public int? MaterialAudit
    {
      get => materialAuditCount;
      set => SetProperty(ref materialAuditCount, value);
    }

    public string ActiveViewName
    {
      get => activeViewName;
      private set => SetProperty(ref activeViewName, value);
    }

    public Visibility ShowNotificationBubble
    {
      get => showNotificationBubble;
      set => SetProperty(ref showNotificationBubble, value);
    }

    #region Event handlers
    private void ShowProject() => SetActiveTab(nameof(Views.DesignerView));

    private void ShowCalcResults() => SetActiveTab(nameof(Views.GridScheduleView));

    private void ShowSettings() => SetActiveTab(nameof(Views.Settings));

    /// <summary>
    /// Navigates the main region to the requested tab.
    /// </summary>
    /// <param name="tabName">The name of the tab requested for view</param>
    private void SetActiveTab(string tabName)
    {
      // Navigation is requested by view name, so the names passed in must match how the views are
      // registered. The log records the requested name, not whether navigation succeeded.
      mainRegion.RequestNavigate(tabName);
      logger.LogInformation("Main Changed {Id}", tabName);
    }

    private void AuditsChanged(AuditChangedData data)
    {
      // Only the sources "Luminaires" and "Materials" update a count. The count is the length of
      // the audit result array, and a null result sets the count to null rather than zero.
      if(data.SourceName == "Luminaires")
        ProductAudit = data.AuditResult?.Length;
      else if(data.SourceName == "Materials")
        MaterialAudit = data.AuditResult?.Length;
    }

    /// <summary>
    /// Track active views in the main view.
    /// </summary>
    private void ActiveViews_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Only the first active view is reported, and an empty region keeps the previous name. The
      // name is the runtime type name, so a DesignerView instance gives "DesignerView", matching
      // the nameof values used for navigation.
      if(mainRegion.ActiveViews.FirstOrDefault() is object activeView)
        ActiveViewName = activeView.GetType().Name;
    }

    private void ShowSchedule() => SetActiveTab(nameof(Views.ProductScheduleView));

    private void ShowMaterials() => SetActiveTab(nameof(Views.MaterialScheduleView));

    private void ConfirmRevit()
    {
      string message = "Are you sure you want to close and return your changes to Revit?";
      string title = "All done?";

      // The parameters are built from a query-style string, so message and title reach the
      // "Confirmation" dialog as named parameters.
      DialogParameters parameters = new($"message={message}&title={title}");
      dialogService.ShowDialog("Confirmation", parameters, r =>
      {
        // Any result other than OK, including closing the dialog, leaves the application open.
        if(r.Result == ButtonResult.OK)
          ToRevit();
      });
    }
    #endregion

    private void ToRevit()
    {
      CommandFactory("sendtobridge");
      // The send command is published before the close request, so its subscribers are notified
      // first.
      eventAggregator?.GetEvent<RequestCloseApplication>().Publish();
    }

    private void EngineOutputFolder() => CommandFactory("parse");

    private void GridLuminaireJson() => CommandFactory("parsedesignerentities");

    private void RevitOutputBin() => CommandFactory("revit");

    /// <summary>
    /// Each call publishes a new payload with only Id set.
    /// </summary>
    private void CommandFactory(string id) => eventAggregator.GetEvent<DrawingCommandEvent>().Publish(new() { Id = id });

    private void NotificationChange(int count)
    {
      // Zero or negative counts hide the bubble; for example, 3 shows it and 0 hides it.
      ShowNotificationBubble = count <= 0 ? Visibility.Collapsed : Visibility.Visible;
    }
  }
}
