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
using Revit.Utilities.Revit;
using TaskExtensions = UI.VisualLighting.Helpers.TaskExtensions;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Configuration;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
	public sealed partial class ProjectViewModel : ObservableObject, INotifyPropertyChanged, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
	{

		private IReadOnlyList<string> _levelFilterOptions;

		private RelayCommand<string> setLevelFilterCommand;

		private AsyncRelayCommand resetFixtureIsolationCommand;

		private AsyncRelayCommand<LightingFixtureItem> markFixtureDemolishedCommand;

		private AsyncRelayCommand<LightingFixtureItem> markFixtureUndemolishedCommand;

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

		[GeneratedCode("CommunityToolkit.Mvvm.SourceGenerators.RelayCommandGenerator", "8.4.0.0")]
		[ExcludeFromCodeCoverage]
		public IRelayCommand<string> SetLevelFilterCommand => setLevelFilterCommand ?? (setLevelFilterCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(SetLevelFilter));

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
