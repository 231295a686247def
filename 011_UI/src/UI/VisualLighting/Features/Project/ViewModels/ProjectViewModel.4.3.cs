using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Revit.Utilities.Forms;
using Revit.Utilities.Revit;
using Revit.Utilities.Shared;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.GlobalSearch;
using UI.VisualLighting.Common.Serialization;
using UI.VisualLighting.Common.Windows;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Infrastructure;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Main.ViewModels;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Configuration;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Services.WorkspaceFiles;
using UI.VisualLighting.Services.WorkspaceFiles.FilesManagerWorkspace;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
	public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
	{
		private string _sceneDisplayText;

		private string _sceneFooterText;

		private bool _isSceneEnabled;

		private GuidedExportScope _guidedScope;

		private bool _isGuidedDesignAreaInteracted;

		private IReadOnlyList<ComposerLevelNode> _filteredLevels;

		private IReadOnlyList<string> _levelFilterOptions;

		private ObservableCollection<CeilingElevOption> _ceilingOptions;

		private ObservableCollection<CeilingElevOption> _floorOptions;

		private IReadOnlyList<ComposerLevelNode> _menuLevelItems;

		private IReadOnlyList<ProjectMenuEntry> _levelMenuEntries;

		private IReadOnlyList<ProjectMenuEntry> _viewsMenuEntries;

		private bool _isFixtureIsolationActive;

		private RelayCommand resetAnalysisViewCommand;

		private AsyncRelayCommand<object> openSceneSelectorCommand;

		private AsyncRelayCommand saveViewCommand;

		private RelayCommand selectLevelsRoomsScopeCommand;

		private AsyncRelayCommand selectSectionBoxScopeCommand;

		private AsyncRelayCommand selectFullProjectScopeCommand;

		private AsyncRelayCommand fineTuneProjectSectionCommand;

		private RelayCommand<string> setLevelFilterCommand;

		private AsyncRelayCommand clearLevelFilterCommand;

		private RelayCommand<string> filterToLevelCommand;

		private RelayCommand<object> selectRevitViewCommand;

		private AsyncRelayCommand resetBoundsCommand;

		private RelayCommand isolateTreeItemCommand;

		private RelayCommand selectAllFixtureFilterCommand;

		private AsyncRelayCommand resetLightingFixtureVisibilityCommand;

		private RelayCommand<string> selectOnlyFixtureSceneFilterCommand;

		private AsyncRelayCommand<string> isolateFixtureFamilyCommand;

		private AsyncRelayCommand resetFixtureIsolationCommand;

		private AsyncRelayCommand<LightingFixtureItem> markFixtureDemolishedCommand;

		private AsyncRelayCommand<LightingFixtureItem> markFixtureUndemolishedCommand;

		public static System.Windows.Media.Color DefaultLuminaireSymbolColor;

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public string SceneDisplayText
		{
			get
			{
				return _sceneDisplayText;
			}
			set
			{
				if (!EqualityComparer<string>.Default.Equals(_sceneDisplayText, value))
				{
					OnPropertyChanging(nameof(SceneDisplayText));
					_sceneDisplayText = value;
					OnPropertyChanged(nameof(SceneDisplayText));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public string SceneFooterText
		{
			get
			{
				return _sceneFooterText;
			}
			set
			{
				if (!EqualityComparer<string>.Default.Equals(_sceneFooterText, value))
				{
					OnPropertyChanging(nameof(SceneFooterText));
					_sceneFooterText = value;
					OnPropertyChanged(nameof(SceneFooterText));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public bool IsSceneEnabled
		{
			get
			{
				return _isSceneEnabled;
			}
			set
			{
				if (!EqualityComparer<bool>.Default.Equals(_isSceneEnabled, value))
				{
					OnPropertyChanging(nameof(IsSceneEnabled));
					_isSceneEnabled = value;
					OnPropertyChanged(nameof(IsSceneEnabled));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public GuidedExportScope GuidedScope
		{
			get
			{
				return _guidedScope;
			}
			set
			{
				if (!EqualityComparer<GuidedExportScope>.Default.Equals(_guidedScope, value))
				{
					OnPropertyChanging(nameof(GuidedScope));
					OnPropertyChanging(nameof(HasGuidedScopeSelection));
					OnPropertyChanging(nameof(IsGuidedLevelsRoomsScope));
					OnPropertyChanging(nameof(IsGuidedSectionBoxScope));
					OnPropertyChanging(nameof(IsGuidedFullProjectScope));
					OnPropertyChanging(nameof(GuidedSelectedLevelCount));
					OnPropertyChanging(nameof(GuidedSelectedRoomCount));
					_guidedScope = value;
					OnPropertyChanged(nameof(GuidedScope));
					OnPropertyChanged(nameof(HasGuidedScopeSelection));
					OnPropertyChanged(nameof(IsGuidedLevelsRoomsScope));
					OnPropertyChanged(nameof(IsGuidedSectionBoxScope));
					OnPropertyChanged(nameof(IsGuidedFullProjectScope));
					OnPropertyChanged(nameof(GuidedSelectedLevelCount));
					OnPropertyChanged(nameof(GuidedSelectedRoomCount));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public bool IsGuidedDesignAreaInteracted
		{
			get
			{
				return _isGuidedDesignAreaInteracted;
			}
			set
			{
				if (!EqualityComparer<bool>.Default.Equals(_isGuidedDesignAreaInteracted, value))
				{
					OnPropertyChanging(nameof(IsGuidedDesignAreaInteracted));
					_isGuidedDesignAreaInteracted = value;
					OnPropertyChanged(nameof(IsGuidedDesignAreaInteracted));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IReadOnlyList<ComposerLevelNode> FilteredLevels
		{
			get
			{
				return _filteredLevels;
			}
			set
			{
				if (!EqualityComparer<IReadOnlyList<ComposerLevelNode>>.Default.Equals(_filteredLevels, value))
				{
					OnPropertyChanging(nameof(FilteredLevels));
					_filteredLevels = value;
					OnPropertyChanged(nameof(FilteredLevels));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IReadOnlyList<string> LevelFilterOptions
		{
			get
			{
				return _levelFilterOptions;
			}
			set
			{
				if (!EqualityComparer<IReadOnlyList<string>>.Default.Equals(_levelFilterOptions, value))
				{
					OnPropertyChanging(nameof(LevelFilterOptions));
					_levelFilterOptions = value;
					OnPropertyChanged(nameof(LevelFilterOptions));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public ObservableCollection<CeilingElevOption> CeilingOptions
		{
			get
			{
				return _ceilingOptions;
			}
			set
			{
				if (!EqualityComparer<ObservableCollection<CeilingElevOption>>.Default.Equals(_ceilingOptions, value))
				{
					OnPropertyChanging(nameof(CeilingOptions));
					_ceilingOptions = value;
					OnPropertyChanged(nameof(CeilingOptions));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public ObservableCollection<CeilingElevOption> FloorOptions
		{
			get
			{
				return _floorOptions;
			}
			set
			{
				if (!EqualityComparer<ObservableCollection<CeilingElevOption>>.Default.Equals(_floorOptions, value))
				{
					OnPropertyChanging(nameof(FloorOptions));
					_floorOptions = value;
					OnPropertyChanged(nameof(FloorOptions));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IReadOnlyList<ComposerLevelNode> MenuLevelItems
		{
			get
			{
				return _menuLevelItems;
			}
			set
			{
				if (!EqualityComparer<IReadOnlyList<ComposerLevelNode>>.Default.Equals(_menuLevelItems, value))
				{
					OnPropertyChanging(nameof(MenuLevelItems));
					_menuLevelItems = value;
					OnPropertyChanged(nameof(MenuLevelItems));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IReadOnlyList<ProjectMenuEntry> LevelMenuEntries
		{
			get
			{
				return _levelMenuEntries;
			}
			set
			{
				if (!EqualityComparer<IReadOnlyList<ProjectMenuEntry>>.Default.Equals(_levelMenuEntries, value))
				{
					OnPropertyChanging(nameof(LevelMenuEntries));
					_levelMenuEntries = value;
					OnPropertyChanged(nameof(LevelMenuEntries));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IReadOnlyList<ProjectMenuEntry> ViewsMenuEntries
		{
			get
			{
				return _viewsMenuEntries;
			}
			set
			{
				if (!EqualityComparer<IReadOnlyList<ProjectMenuEntry>>.Default.Equals(_viewsMenuEntries, value))
				{
					OnPropertyChanging(nameof(ViewsMenuEntries));
					_viewsMenuEntries = value;
					OnPropertyChanged(nameof(ViewsMenuEntries));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public bool IsFixtureIsolationActive
		{
			get
			{
				return _isFixtureIsolationActive;
			}
			set
			{
				if (!EqualityComparer<bool>.Default.Equals(_isFixtureIsolationActive, value))
				{
					OnPropertyChanging(nameof(IsFixtureIsolationActive));
					_isFixtureIsolationActive = value;
					OnPropertyChanged(nameof(IsFixtureIsolationActive));
				}
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "8.4.0.0")]
		private void OnIsGuidedWorkflowActiveChanged(bool value)
		{
			global::UI.VisualLighting.Services.WorkflowState workflow = _documentSessionService.Current?.Workflow;
			if (workflow != null)
			{
				workflow.IsGuidedWorkflowActive = value;
			}
		}

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand ResetAnalysisViewCommand => resetAnalysisViewCommand ?? (resetAnalysisViewCommand = new global::CommunityToolkit.Mvvm.Input.RelayCommand(ResetAnalysisView));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand<object> OpenSceneSelectorCommand => openSceneSelectorCommand ?? (openSceneSelectorCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<object>(OpenSceneSelector));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand SaveViewCommand => saveViewCommand ?? (saveViewCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SaveView));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand SelectLevelsRoomsScopeCommand => selectLevelsRoomsScopeCommand ?? (selectLevelsRoomsScopeCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectLevelsRoomsScope));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand SelectSectionBoxScopeCommand => selectSectionBoxScopeCommand ?? (selectSectionBoxScopeCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SelectSectionBoxScope));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand SelectFullProjectScopeCommand => selectFullProjectScopeCommand ?? (selectFullProjectScopeCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(SelectFullProjectScope));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand FineTuneProjectSectionCommand => fineTuneProjectSectionCommand ?? (fineTuneProjectSectionCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(FineTuneProjectSection));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand<string> SetLevelFilterCommand => setLevelFilterCommand ?? (setLevelFilterCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(SetLevelFilter));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand ClearLevelFilterCommand => clearLevelFilterCommand ?? (clearLevelFilterCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ClearLevelFilterAsync));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand<string> FilterToLevelCommand => filterToLevelCommand ?? (filterToLevelCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(FilterToLevel));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand<object> SelectRevitViewCommand => selectRevitViewCommand ?? (selectRevitViewCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<object>(SelectRevitView));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand ResetBoundsCommand => resetBoundsCommand ?? (resetBoundsCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ResetBoundsAsync));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand IsolateTreeItemCommand => isolateTreeItemCommand ?? (isolateTreeItemCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(IsolateTreeItem));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand SelectAllFixtureFilterCommand => selectAllFixtureFilterCommand ?? (selectAllFixtureFilterCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(SelectAllFixtureFilter));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand ResetLightingFixtureVisibilityCommand => resetLightingFixtureVisibilityCommand ?? (resetLightingFixtureVisibilityCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ResetLightingFixtureVisibility));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand<string> SelectOnlyFixtureSceneFilterCommand => selectOnlyFixtureSceneFilterCommand ?? (selectOnlyFixtureSceneFilterCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(SelectOnlyFixtureSceneFilter));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand<string> IsolateFixtureFamilyCommand => isolateFixtureFamilyCommand ?? (isolateFixtureFamilyCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<string>(IsolateFixtureFamilyAsync));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand ResetFixtureIsolationCommand => resetFixtureIsolationCommand ?? (resetFixtureIsolationCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(ResetFixtureIsolationAsync));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand<LightingFixtureItem> MarkFixtureDemolishedCommand => markFixtureDemolishedCommand ?? (markFixtureDemolishedCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<LightingFixtureItem>(MarkFixtureDemolished));

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IAsyncRelayCommand<LightingFixtureItem> MarkFixtureUndemolishedCommand => markFixtureUndemolishedCommand ?? (markFixtureUndemolishedCommand = new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand<LightingFixtureItem>(MarkFixtureUndemolished));
        static ProjectViewModel()
        {
            DefaultLuminaireSymbolColor = System.Windows.Media.Color.FromRgb(14, 142, 207);
        }
        public ProjectViewModel()
        {
        }
        public ProjectViewModel(ProjectViewModelDependencies dependencies)
        {
            LevelFilterOptions = new List<string> { "Levels", "Rooms", "AS-BUILTS", "Calculation Results", "Revit Views", "Fixtures", "Sheets" };
            CeilingOptions = new ObservableCollection<CeilingElevOption>();
            FloorOptions = new ObservableCollection<CeilingElevOption>();
            LevelMenuEntries = Array.Empty<ProjectMenuEntry>();
            ViewsMenuEntries = Array.Empty<ProjectMenuEntry>();
            if (dependencies == null)
            {
                throw new ArgumentNullException("dependencies");
            }
            _uiDocument = dependencies.UiDocument;
            _externalEvent = dependencies.ExternalEvent;
            _exportBoxHandler = dependencies.ExportBoxHandler;
            _ieSettings = IESettingsService.GetIESettings();
            _defaultSettings = LightingLayoutSettings.Default.Clone();
            _defLightingLayoutSettings = LightingLayoutSettings.Default.Clone();
            _filesManagerCoordinator = dependencies.FilesManagerCoordinator;
            _diagnosticsFilesManagerService = dependencies.DiagnosticsFilesManagerService;
            _logger = LoggerFactory.Create<ProjectViewModel>();
            _serviceProvider = dependencies.ServiceProvider;
            _toggleIsolationHandler = dependencies.ToggleIsolationHandler;
            _documentSessionService = dependencies.DocumentSessionService;
            _documentSaveCoordinator = dependencies.DocumentSaveCoordinator;
            _ceilingProcessor = dependencies.CeilingProcessor;
            _diagnosticsFilesManagerService.AttachSessionEvents();
            _filesManagerCoordinator.AttachSessionEvents();
            WireSettingsService = dependencies.WireSettingsService;
            ConduitSettingsService = dependencies.ConduitSettingsService;
            if (dependencies.IsRequestHandlersAlreadyInitialised)
            {
                _requestHandlersInitialised = true;
            }
            base.PropertyChanged += delegate(object _, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "CoreLocation")
                {
                    UpdateCoreLocation();
                }
                if (e.PropertyName == "CoreWallThickness")
                {
                    UpdateWallThickness();
                }
                if (e.PropertyName == "CoreNumberOfPowerLines")
                {
                    UpdateNumberOfLines();
                }
                if (e.PropertyName == "CoreIeSettings")
                {
                    UpdateIeLoadDiversity();
                }
                if (e.PropertyName == "CoreRefFaceNormal")
                {
                    UpdateRefFaceNormal();
                }
                if (e.PropertyName == "ElectricalSettingsConduitUower")
                {
                    UpdatePowerConduitUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsConduitData")
                {
                    UpdateDataConduitUtilization();
                }
                if (e.PropertyName == "ElectricalSettingsConduitAcn")
                {
                    UpdateAssetCommunicationConduitUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsConduitFcr")
                {
                    UpdateFireCoverReturnConduitUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsConduitManual")
                {
                    UpdateManualConduitUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsTemperature")
                {
                    UpdateTemperature();
                }
                if (e.PropertyName == "ElectricalSettingsUseManual")
                {
                    UpdateUseManualConduitUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsManual")
                {
                    UpdateManualCableUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsTrayPower")
                {
                    UpdatePowerTrayUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsTrayDati")
                {
                    UpdateDataTrayUtilization();
                }
                if (e.PropertyName == "ElectricalSettingsTrayAcn")
                {
                    UpdateAssetCommunicationTrayUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsTrayFcr")
                {
                    UpdateFireCoverReturnTrayUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsTrayManual")
                {
                    UpdateManualTrayUtilisation();
                }
                if (e.PropertyName == "ElectricalSettingsFitterFactorManual")
                {
                    UpdateManualFitterFactor();
                }
                if (e.PropertyName == "ElectricalSettingsFitterFactor")
                {
                    UpdateFitterFactor();
                }
                if (e.PropertyName == "ElectricalSettingsImpedance")
                {
                    UpdateImpedance();
                }
                if (e.PropertyName == "ElectricalSettingsReferenceResistance")
                {
                    UpdateReferenceResistance();
                }
                if (e.PropertyName == "ElectricalSettingsReferenceTemperature")
                {
                    UpdateReferenceTemperature();
                }
                if (e.PropertyName == "ElectricalSettingsConductorMae")
                {
                    UpdateConductorMaterialAllocation();
                }
                if (e.PropertyName == "ElectricalSettingsAllocation")
                {
                    UpdateTableAllocation();
                }
                if (e.PropertyName == "ElectricalSettingsTrayMarginPower")
                {
                    UpdatePowerTrayMargin();
                }
                if (e.PropertyName == "ElectricalSettingsTrayMarginData")
                {
                    UpdateDataTrayMargin();
                }
                if (e.PropertyName == "ElectricalSettingsTrayMarginAssetCommunication")
                {
                    UpdateAssetCommunicationTrayMargin();
                }
                if (e.PropertyName == "ElectricalSettingsTrayMarginFireCoverReturn")
                {
                    UpdateFireCoverReturnTrayMargin();
                }
                if (e.PropertyName == "ElectricalSettingsNominalVoltage")
                {
                    UpdateNominalVoltage();
                }
                if (e.PropertyName == "IsGuidedWorkflowActive")
                {
                    WorkflowState obj = _documentSessionService.Current?.Workflow;
                    if (obj != null)
                    {
                        obj.IsGuidedWorkflowActive = IsGuidedWorkflowActive;
                    }
                    if (IsGuidedWorkflowActive)
                    {
                        RebuildSceneOptions();
                    }
                }
                if (e.PropertyName == "GuidedScope")
                {
                    OnGuidedSelectionStateChanged();
                    RebuildSceneOptions();
                    UpdateSceneDisplayText();
                }
                if (e.PropertyName == "GuidedSelectedLevelIds")
                {
                    UpdateGuidedLevels();
                    OnGuidedSelectionStateChanged();
                }
                if (e.PropertyName == "GuidedSelectedRoomIds")
                {
                    UpdateGuidedRooms();
                    OnGuidedSelectionStateChanged();
                }
                if (e.PropertyName == "GuidedSectionBox")
                {
                    OnGuidedSelectionStateChanged();
                }
                if (e.PropertyName == "RelinkLevelIds")
                {
                    UpdateGuidedRooms();
                }
                if (e.PropertyName == "SceneDisplayText")
                {
                    UpdateSceneFooterTextFromScene();
                }
                if (e.PropertyName == "ShowCcTv")
                {
                    SetRevitCategoryVisibility("CAMERAS", ShowCcTv);
                }
                if (e.PropertyName == "ShowAccess")
                {
                    SetRevitCategoryVisibility("ACCESS DEVICES", ShowAccess);
                }
                if (e.PropertyName == "ShowFireAlarm")
                {
                    SetRevitCategoryVisibility("FIRE ALARM DEVICES", ShowFireAlarm);
                }
                if (e.PropertyName == "ShowSound")
                {
                    SetRevitCategoryVisibility("SOUND DEVICES", ShowSound);
                }
                if (e.PropertyName == "ShowStructuredCabling")
                {
                    SetRevitCategoryVisibility("STRUCTURED CABLING", ShowStructuredCabling);
                }
                if (e.PropertyName == "ShowSmartScreens")
                {
                    SetRevitCategoryVisibility("SMART SCREENS", ShowSmartScreens);
                }
                if (e.PropertyName == "ShowDataOutlets")
                {
                    SetRevitCategoryVisibility("DATA OUTLETS", ShowDataOutlets);
                }
                if (e.PropertyName == "ShowDataConduit")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryDataConduit, ShowDataConduit);
                }
                if (e.PropertyName == "ShowFireCoverReturnConduits")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryFireCoverReturnConduits, ShowFireCoverReturnConduits);
                }
                if (e.PropertyName == "ShowAssetCommunicationConduits")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryAssetCommunicationConduits, ShowAssetCommunicationConduits);
                }
                if (e.PropertyName == "ShowManualConduits")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryManualConduits, ShowManualConduits);
                }
                if (e.PropertyName == "ShowManualCableTray")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryManualCableTray, ShowManualCableTray);
                }
                if (e.PropertyName == "ShowFireCoverReturnCableTray")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryFireCoverReturnCableTray, ShowFireCoverReturnCableTray);
                }
                if (e.PropertyName == "ShowAssetCommunicationCableTray")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryAssetCommunicationCableTray, ShowAssetCommunicationCableTray);
                }
                if (e.PropertyName == "ShowDataCableTray")
                {
                    SetRevitCategoryVisibility(DiagnosticsStateService.CategoryDataCableTray, ShowDataCableTray);
                }
                if (e.PropertyName == "ShowWireCores")
                {
                    SetRevitCategoryVisibility("WIRE CORES", ShowWireCores);
                }
                if (e.PropertyName == "ShowCircuitPowerConduits")
                {
                    SetRevitCategoryVisibility("CIRCUIT CONDUITS", ShowCircuitPowerConduits);
                }
                if (e.PropertyName == "ShowCircuitPowerCableTrays")
                {
                    SetRevitCategoryVisibility("CIRCUIT TRAYS", ShowCircuitPowerCableTrays);
                }
            };
            if (_diagnosticsFilesManagerService.CurrentModel?.Analysis is AnalysisData analysisData && analysisData.OriginalPointsRevitData?.Count != 0)
            {
                LightingModeCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(OnLightingModeSelected, CanGoToCalculationMode);
            }
            _documentSessionService.Changed += OnDocumentSessionChanged;
            _serviceProvider.GetRequiredService<ISelectionEventsService>().SelectionChanged += OnExternalSelectionChanged;
        }
        private bool LevelHasAnalysisResults(ComposerLevelNode l)
        {
            return l.HasAnalysisResults(_analysisSelection.RoomsWithCalculationResults);
        }
        private bool RoomHasCalculationResults(ComposerRoomNode r)
        {
            if (r.RoomId != null)
            {
                return _analysisSelection.RoomsWithCalculationResults.Contains(r.RoomId.GetRevitIdValue());
            }
            return false;
        }
        private bool IsAnalysisRebindSuppressed()
        {
            return _suppressAnalysisRebind;
        }
        private void SetAnalysisRebindSuppressed(bool v)
        {
            _suppressAnalysisRebind = v;
        }
        private bool IsSelectedLevelComboItem(AnalysisComboItem i)
        {
            if (i.Kind == AnalysisComboItemKind.Level)
            {
                return i.LevelNode?.LevelId == _analysisSelection.SelectedLevelId;
            }
            return false;
        }
        private bool IsSelectedRoomComboItem(AnalysisComboItem i)
        {
            if (i.Kind == AnalysisComboItemKind.Room)
            {
                return i.Room?.RoomId == _analysisSelection.SelectedRoom.RoomId;
            }
            return false;
        }
        private bool IsComboRebindSuppressed()
        {
            return _suppressAnalysisRebind;
        }
        private void SetComboRebindSuppressed(bool v)
        {
            _suppressAnalysisRebind = v;
        }
        private void ReloadCurrentSection()
        {
            if (LevelFilter == "Calculation Results")
            {
                TaskExtensions.FireAndForget(RebuildAnalysisResultItemsAsync(), _logger, nameof(RebuildAnalysisResultItemsAsync));
            }
            else
            {
                LoadSectionData(LevelFilter);
            }
        }
        private bool IsSceneChangeSuppressed()
        {
            return _suppressSceneChange;
        }
        private void SetSceneChangeSuppressed(bool v)
        {
            _suppressSceneChange = v;
        }
        private bool IsSelectedLevel(ComposerLevelNode l)
        {
            return l.LevelId == _analysisSelection.SelectedLevelId;
        }
        private bool IsRoomWithCalculationResults(ComposerRoomNode r)
        {
            if (r.RoomId != null)
            {
                return _analysisSelection.RoomsWithCalculationResults.Contains(r.RoomId.GetRevitIdValue());
            }
            return false;
        }
    }
}
