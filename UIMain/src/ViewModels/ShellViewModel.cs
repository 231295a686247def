/*
 * Bridges app-wide events and the project's scene data into bindable state for the main window.
 * The constructor subscribes to theme, title, calculation progress, engine-ready and undo-history
 * events, seeds default scenes when the project has none, fills Scenes, and listens for project
 * entity changes. Choosing a scene through SelectedSceneInfo makes it active in the scene
 * controller and publishes ActiveSceneEvent. Undo history arrives as an UndoState and is rebuilt
 * into numbered HistoryItem lists. The undo and redo commands send those numbers back out as a
 * jump level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Shell;
using DomainData.Project;
using DomainLogic.Services;
using DomainData.Entity;
using UICore;
using UICore.Events;
using UITheme;
using Prism.Events;
using Prism.Commands;
using Prism.Mvvm;
using Turbolift;
using Prism.Services.Dialogs;
using DomainData.Scene;
using UICore.CloudState;
using UICore.Tutorial;
using Prism.Regions;

namespace UIMain.ViewModels;

internal class ShellViewModel : BindableBase
{
    internal UserAppSettings Settings { get; private set; }

    public ObservableCollection<HistoryItem> UndoItems { get; } = new();
    public ObservableCollection<HistoryItem> RedoItems { get; } = new();
    public TutorialOverlayViewModel Tutorial { get; private set; }

    WindowState _lastWindowState;

    /// <summary>
    /// The event is published before the field is overwritten, so Last carries the previous state;
    /// setting the same state twice publishes nothing.
    /// </summary>
    internal WindowState WindowState
    {
        get => _lastWindowState;
        set
        {
            if (value != _lastWindowState)
            {
                _eventAggregator.GetEvent<WindowStateEvent>().Publish(new AppWindowState
                {
                    Current = value,
                    Last = _lastWindowState
                });
                _lastWindowState = value;
            }
        }
    }

    private string version = string.Empty;
    private GridLength leftPanelWidth;
    private string titleText;
    private TaskbarItemProgressState progressState;
    private float progressValue;
    private bool isMaximized;
    private UndoState undoState;
    private readonly IDialogService _dialogService;
    private readonly SceneController _sceneController;
    private readonly IEventAggregator _eventAggregator;
    private SceneDefinition selectedSceneInfo;
    private bool isDefaultScene;

    public string Version
    {
        get => version;
        set => SetProperty(ref version, value);
    }

    public string TitleText
    {
        get => titleText;
        set => SetProperty(ref titleText, value);
    }

    public ObservableCollection<SceneDefinition> Scenes { get; set; } = new();
    public ShellViewModel(IEventAggregator eventAggregator, UserAppSettings settings, IDialogService dialogService,
        IProjectData project,
        ITutorialAnchorRegistry tutorialAnchorRegistry,
        IRegionManager regionManager,
        ApplicationCloudState cloudState = null)
    {
        _eventAggregator = eventAggregator;
        _dialogService = dialogService;
        _sceneController = new SceneController(project);

        // First-launch tutorial overlay. Constructed with the anchor registry and region manager so it can
        // self-start on first launch and navigate the shell onto the control each step highlights.
        Tutorial = new TutorialOverlayViewModel(eventAggregator, settings, tutorialAnchorRegistry, regionManager,
            cloudState);

        _eventAggregator.GetEvent<ThemeChangedEvent>().Subscribe(OnThemeChanged);
        // The window title follows whatever TitleBarStatusEvent last reported.
        _eventAggregator.GetEvent<TitleBarStatusEvent>().Subscribe(e =>
        {
            TitleText = e.Title;
        });

        // Taskbar progress bar
        _eventAggregator.GetEvent<CalculationProgressEvent>().Subscribe(UpdateProgress);
        _eventAggregator.GetEvent<CalculationCompleteEvent>().Subscribe(CalculationComplete);
        _eventAggregator.GetEvent<EngineReadyEvent>().Subscribe(EngineReady);
        Settings = settings;
        CloseCommand = new DelegateCommand(ConfirmClose);
        // The width is written to the field directly rather than through LeftPanelWidth, so
        // restoring it does not call SaveSettings during construction.
        leftPanelWidth = new GridLength(settings.LeftPanelWidth, GridUnitType.Pixel);
        Version = Turbolift.Utilities.InstallerVersion().ToString();
        // A fresh UndoState gives CanUndo and CanRedo a value before the first UndoStateEvent
        // arrives.
        undoState = new UndoState();
        _eventAggregator.GetEvent<UndoStateEvent>().Subscribe(OnUndoChanged);

        // The parameter is a HistoryItem's Index text. A null or non-numeric parameter issues a
        // plain single-step undo. ObservesCanExecute re-queries CanUndo whenever a change to it is
        // raised.
        UndoCommand = new DelegateCommand<string>((x) =>
            {
                UndoRedoToIndex("undo", x);
            })
            .ObservesCanExecute(() => CanUndo);

        RedoCommand = new DelegateCommand<string>((x) =>
            {
                UndoRedoToIndex("redo", x);
            }).
            ObservesCanExecute(() => CanRedo);

        _sceneController = new SceneController(project);
        // Scenes are seeded only when the project has none: the default scene, then "Emergency"
        // and "Outdoor". Any exception is swallowed, so construction goes on and the list shows
        // whatever scenes exist.
        try
        {
            // Ensure the default scenes exist
            if (!_sceneController.HasScenes())
            {
                _sceneController.CreateDefaultScene();
                _sceneController.AddScene("Emergency", false, DomainData.Calc.Point.CalcValueType.IlluminanceHorizontal, false);
                _sceneController.AddScene("Outdoor", false, DomainData.Calc.Point.CalcValueType.IlluminanceHorizontal, true);
            }
        }
        catch
        {
            // Ignore
        }

        updateSceneList();

        // Subscribe to entity change to update Scene list
        project.OnEntityChange += Project_OnEntityChange;
    }
    /// <summary>
    /// Rebuilds Scenes from the controller and reselects the active scene by Id. Selection goes
    /// through the SelectedSceneInfo setter, so it also re-publishes ActiveSceneEvent. If no Id
    /// matches, the first scene is selected and so becomes the active one. With no scenes at all
    /// the selection stays null.
    /// </summary>
    void updateSceneList()
    {
        Scenes.Clear();
        // The field is cleared without notification so the check after the loop can tell whether a
        // matching scene was found.
        selectedSceneInfo = null;
        var activeScene = _sceneController.GetActiveScene();
        foreach (var s in _sceneController.GetScenes())
        {
            Scenes.Add(s);
            if (activeScene != null && s.Id == activeScene.Id)
            {
                SelectedSceneInfo = s;
            }
        }

        if (selectedSceneInfo == null && Scenes.Count > 0)
            SelectedSceneInfo = Scenes[0];
    }

    void Project_OnEntityChange(object sender, IEntityChange e)
    {
        // Scenes is bound to the view, so the rebuild is marshalled onto the UI thread.
        if (e.ChangeHas<SceneDefinition>() || e.ChangeHas<SceneSettings>())
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                updateSceneList();
            });
        }

        // A settings change alone can leave the same scene selected, so the status for the current
        // selection is published again to refresh the view.
        if (e.ChangeHas<SceneSettings>())
        {
            ThreadHelper.InvokeIfNecessary(() =>
            {
                // Trigger Scene change to update view
                _eventAggregator.GetEvent<ActiveSceneEvent>().Publish(new ActiveSceneStatus
                {
                    Name = SelectedSceneInfo?.Name ?? "",
                    IsDefault = SelectedSceneInfo?.IsDefault ?? false
                });
            });
        }
    }


    public DelegateCommand<string> UndoCommand { get; private set; }
    public DelegateCommand<string> RedoCommand { get; private set; }

    string _undoTooltip = "Undo";
    public string UndoTooltip
    {
        get => _undoTooltip;
        set => SetProperty(ref _undoTooltip, value);
    }

    string _redoTooltip = "Redo";
    public string RedoTooltip
    {
        get => _redoTooltip;
        set => SetProperty(ref _redoTooltip, value);
    }

    /// <summary>
    /// A single undo or redo history entry. Its one-based position is kept as text because that
    /// text is passed straight back as the command parameter.
    /// </summary>
    public class HistoryItem : BindableBase
    {

        public string Index { get; }
        public string Label { get; }

        bool isHighlighted;
        /// <summary>
        /// This flag drives the hover highlight set by UpdateUndoHighlight and UpdateRedoHighlight.
        /// </summary>
        public bool IsHighlighted
        {
            get => isHighlighted;
            set => SetProperty(ref isHighlighted, value);
        }

        public HistoryItem(int index, string label)
        {
            Index = index.ToString();
            Label = label;
        }
    }


    /// <summary>
    /// These properties read the last received state. Their change notifications are raised by hand
    /// in OnUndoChanged.
    /// </summary>
    public bool CanUndo => undoState.CanUndo;
    public bool CanRedo => undoState.CanRedo;

    public TaskbarItemProgressState ProgressState
    {
        get => progressState;
        set => SetProperty(ref progressState, value);
    }

    public float ProgressValue
    {
        get => progressValue;
        set => SetProperty(ref progressValue, value);
    }

    public bool IsMaximized
    {
        get => isMaximized;
        set => SetProperty(ref isMaximized, value);
    }

    public bool IsDefaultScene
    {
        get => isDefaultScene;
        set => SetProperty(ref isDefaultScene, value);
    }

    public SceneDefinition SelectedSceneInfo
    {
        get => selectedSceneInfo;
        // The return value of SetProperty is not checked, so reassigning the same scene still sets
        // it active and publishes again. Assigning null changes only the field, leaving the active
        // scene and IsDefaultScene as they were.
        set
        {
            SetProperty(ref selectedSceneInfo, value);
            if (selectedSceneInfo != null)
            {
                _sceneController.SetActiveScene(selectedSceneInfo.Id);

                // Trigger Scene change to update view
                _eventAggregator.GetEvent<ActiveSceneEvent>().Publish(new ActiveSceneStatus
                {
                    Name = selectedSceneInfo.Name,
                    IsDefault = selectedSceneInfo.IsDefault
                });

                // Update the IsDefaultScene property for any relevant bindings
                IsDefaultScene = selectedSceneInfo.IsDefault;
            }
        }
    }


    private void CalculationComplete(CalculationData data)
    {
        ProgressState = TaskbarItemProgressState.None;
    }

    private void EngineReady(bool ready)
    {
        // A ready engine clears any progress state left over from a calculation.
        if (ready && ProgressState != TaskbarItemProgressState.None)
            ProgressState = TaskbarItemProgressState.None;
    }
    /// <summary>
    /// Messages with a null text are ignored. A parsed percentage scales to the taskbar's 0 to 1
    /// range, so 45 becomes 0.45 and the bar shows. A negative result hides the bar.
    /// </summary>
    private void UpdateProgress(CalculationProgressData obj)
    {
        if (obj.Message != null)
        {
            // NUL characters are stripped from the message before it is parsed.
            var p = EngineStatusParse.ParseProgess(obj.Message.Replace("\0", ""));
            if (p >= 0)
            {
                ProgressValue = p / 100f;
                ProgressState = TaskbarItemProgressState.Normal;
            }
            else
                ProgressState = TaskbarItemProgressState.None;
        }
    }

    /// <summary>
    /// The dark flag is stored in the settings. The old and new URIs are the same, so the icon
    /// dictionary already merged under that URI is removed and a freshly loaded copy is added after
    /// the theme changes.
    /// </summary>
    private void OnThemeChanged(ThemeState e)
    {
        Settings.ThemeIsDark = e.Dark;
        ReplaceResourceDictionary("/UITheme;component/Themes/Icons_Converted.xaml", "/UITheme;component/Themes/Icons_Converted.xaml");
    }

    private void ReplaceResourceDictionary(string oldDictionaryUri, string newDictionaryUri)
    {
        var newDictionary = new ResourceDictionary
        {
            Source = new Uri(newDictionaryUri, UriKind.RelativeOrAbsolute)
        };

        var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
        // Dictionaries are matched by their Source text, ignoring case, and ones without a Source
        // are skipped. When nothing matches, the new dictionary is still added.
        var oldDictionary = mergedDictionaries.FirstOrDefault(d =>
            d.Source != null && d.Source.ToString().Equals(oldDictionaryUri, StringComparison.OrdinalIgnoreCase));

        if (oldDictionary != null)
        {
            mergedDictionaries.Remove(oldDictionary);
        }
        mergedDictionaries.Add(newDictionary);
    }

    /// <summary>
    /// The saved flag selects the theme type, then the same path as a ThemeChangedEvent reloads the
    /// icons.
    /// </summary>
    public void ApplySettings()
    {
        if (Settings != null)
        {
            Theme.LoadThemeType(Settings.ThemeIsDark ? ThemeType.Dark : ThemeType.Light);
            OnThemeChanged(new ThemeState() { Dark = Settings.ThemeIsDark });
        }
    }

    private void SaveSettings()
    {
        // Only the in-memory settings object is updated here.
        Settings.LeftPanelWidth = LeftPanelWidth.Value;
    }

    public DelegateCommand CloseCommand { get; private set; }
    private void ConfirmClose()
    {
        string message = "Are you sure you want to close without sending your changes back to Revit?";
        string title = "Close Visual Lighting?";
        // Dialog parameters are passed as a query string. Only an OK result publishes
        // RequestCloseApplication; any other result leaves the application open.
        _dialogService.ShowDialog("Confirmation", new DialogParameters($"message={message}&title={title}"), r =>
        {
            if (r.Result == ButtonResult.OK)
            {
                _eventAggregator?.GetEvent<RequestCloseApplication>().Publish();
            }
        });
    }
    public GridLength LeftPanelWidth
    {
        get { return leftPanelWidth; }
        // Every assignment, even of an unchanged width, copies the width into the settings.
        set
        {
            SetProperty(ref leftPanelWidth, value);
            SaveSettings();
        }
    }

    /// <summary>
    /// Swaps in the new state on the UI thread and rebuilds both lists with one-based indexes. For
    /// example, undo items "Move", "Rotate" become entries 1 "Move" and 2 "Rotate", with the
    /// tooltip "Undo: Move". CanUndo and CanRedo are computed from undoState, so their
    /// notifications and the commands' can-execute are raised by hand at the end.
    /// </summary>
    private void OnUndoChanged(UndoState state)
    {
        ThreadHelper.InvokeIfNecessary(() =>
        {
            undoState = state;

            // Each entry is selectable as a jump target so the user can undo-to-N or redo-to-N.
            if (state.CanUndo)
            {
                UndoTooltip = "Undo: " + state.UndoItems.FirstOrDefault();
                UndoItems.Clear();
                for (int i = 0; i < state.UndoItems.Count; i++)
                {
                    UndoItems.Add(new HistoryItem(i + 1, state.UndoItems[i]));
                }
            }
            else
            {
                UndoItems.Clear();
                UndoTooltip = "Undo not available";
            }

            if (state.CanRedo)
            {
                RedoTooltip = "Redo: " + state.RedoItems.FirstOrDefault();
                RedoItems.Clear();
                for (int i = 0; i < state.RedoItems.Count; i++)
                {
                    RedoItems.Add(new HistoryItem(i + 1, state.RedoItems[i]));
                }
            }
            else
            {
                RedoItems.Clear();
                RedoTooltip = "Redo not available";
            }

            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(CanUndo));
            RaisePropertyChanged(nameof(CanRedo));
        });


    }

    /// <summary>
    /// Highlights every entry up to and including the hovered one, showing everything a jump would
    /// undo. Hovering entry 3 lights entries 1 to 3, and -1 clears them all.
    /// </summary>
    internal void UpdateUndoHighlight(int hoveredIndex)
    {
        foreach (var item in UndoItems)
        {
            int idx;
            bool highlight = hoveredIndex != -1
                            && int.TryParse(item.Index, out idx)
                            && idx <= hoveredIndex;
            item.IsHighlighted = highlight;
        }
    }

    /// <summary>
    /// Works the same as UpdateUndoHighlight, but over the redo list.
    /// </summary>
    internal void UpdateRedoHighlight(int hoveredIndex)
    {
        foreach (var item in RedoItems)
        {
            int idx;
            bool highlight = hoveredIndex != -1
                            && int.TryParse(item.Index, out idx)
                            && idx <= hoveredIndex;
            item.IsHighlighted = highlight;
        }
    }

    /// <summary>
    /// A numeric index is sent as the "level" argument, so the command jumps that many steps.
    /// Otherwise the command is sent with no arguments.
    /// </summary>
    private void UndoRedoToIndex(string cmd, string index)
    {
        if (int.TryParse(index, out int id))
        {
            EventHelper.CommandFactory(_eventAggregator, cmd, new Dictionary<string, object>() { { "level", id } });
        }
        else
            EventHelper.CommandFactory(_eventAggregator, cmd);
    }
}
