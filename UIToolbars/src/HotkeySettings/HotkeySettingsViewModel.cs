using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using DomainLogic;
using DomainLogic.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;
using UICore.Events;

namespace UIToolbars.HotkeySettings;

/// <summary>
/// View model for the hotkey settings view.
/// </summary>
internal class HotkeySettingsViewModel : BindableNaviableBase
{
    private const int MaxHotkeysPerCommand = 5;

    private readonly AppState _appState;
    private readonly UserAppSettings _userAppSettings;
    private readonly IEventAggregator _eventAggregator;
    private readonly ObservableCollection<HotkeyRowViewModel> _rows;
    private HotkeyRowViewModel? _selectedRow;

    /// <summary>
    /// Gets the collection view of hotkey rows, bound to the DataGrid.
    /// </summary>
    public ICollectionView Rows { get; }

    /// <summary>
    /// Gets or sets the currently selected row in the data grid.
    /// </summary>
    public HotkeyRowViewModel? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // The message on the row being left is cleared so a stale error does not keep blocking
            // Save after the user moves on.
            if (_selectedRow is not null)
                _selectedRow.ValidationMessage = string.Empty;
            SetProperty(ref _selectedRow, value);
        }
    }

    /// <summary>
    /// Gets the save command.
    /// </summary>
    public DelegateCommand SaveCommand { get; }

    /// <summary>
    /// Gets the reset to defaults command.
    /// </summary>
    public DelegateCommand ResetToDefaultsCommand { get; }

    /// <summary>
    /// Gets the cancel command.
    /// </summary>
    public DelegateCommand CancelCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HotkeySettingsViewModel"/> class.
    /// </summary>
    /// <param name="appState">The applet state containing command infos and default hotkeys.</param>
    /// <param name="userAppSettings">The user application settings for persisting hotkeys.</param>
    /// <param name="eventAggregator">The event aggregator for publishing save settings events.</param>
    /// <param name="regionManager">The region manager for navigation.</param>
    public HotkeySettingsViewModel(AppState appState, UserAppSettings userAppSettings, IEventAggregator eventAggregator, IRegionManager regionManager)
        : base(regionManager)
    {
        _appState = appState;
        _userAppSettings = userAppSettings;
        _eventAggregator = eventAggregator;

        _rows = new ObservableCollection<HotkeyRowViewModel>();
        Rows = CollectionViewSource.GetDefaultView(_rows);
        // Sorting by display name keeps all rows of one command next to each other, including rows
        // added later with "+".
        Rows.SortDescriptions.Add(new SortDescription(nameof(HotkeyRowViewModel.DisplayName), ListSortDirection.Ascending));

        // Save is blocked while any row has a validation message.
        SaveCommand = new DelegateCommand(ExecuteSave, () => !_rows.Any(r => r.HasValidationMessage));
        ResetToDefaultsCommand = new DelegateCommand(ExecuteResetToDefaults);
        CancelCommand = new DelegateCommand(NavigateBack);

        LoadRows();
    }

    private void LoadRows()
    {
        // Unsubscribe from existing rows to avoid handler leaks
        foreach (var row in _rows)
            row.PropertyChanged -= OnRowPropertyChanged;
        _rows.Clear();

        var commandInfos = _appState.GetCommandInfos();
        // Grouping ignores case, so saved entries under "Foo" and "foo" land on the same command.
        var savedByCommand = _userAppSettings.HotKeys
            .GroupBy(h => h.CommandName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var info in commandInfos)
        {
            savedByCommand.TryGetValue(info.Name, out var commandHotKeys);
            // Saved hotkeys beyond five per command are dropped from the grid, and so are lost on
            // the next save.
            var rowsToCreate = (commandHotKeys ?? []).Take(MaxHotkeysPerCommand).ToList();

            // Every command gets at least one row, even with nothing saved, so it can still be
            // assigned.
            if (rowsToCreate.Count == 0)
            {
                CreateAndAddRow(info.Name, info.DisplayName, info.Description, null);
            }
            else
            {
                foreach (var hk in rowsToCreate)
                    CreateAndAddRow(info.Name, info.DisplayName, info.Description, hk);
            }
        }

        RefreshCanAddHotKey();
        RefreshConflictFlags();
    }

    private HotkeyRowViewModel CreateAndAddRow(string commandName, string displayName, string description, HotKey? hotKey)
    {
        HotkeyRowViewModel? row = null;
        // The lambda captures the local variable, which is assigned before any click can run it,
        // so the "+" button always adds for this row's command.
        row = new HotkeyRowViewModel(commandName, displayName, description, hotKey, () => AddRowForCommand(row!));
        row.PropertyChanged += OnRowPropertyChanged;
        _rows.Add(row);
        return row;
    }

    private void AddRowForCommand(HotkeyRowViewModel sourceRow)
    {
        // The new row starts unassigned and is selected so the next keystroke in the grid is
        // captured into it.
        var row = CreateAndAddRow(sourceRow.CommandName, sourceRow.DisplayName, sourceRow.Description, null);
        SelectedRow = row;
        RefreshCanAddHotKey();
    }

    /// <summary>
    /// Enables or disables the "+" button on each row based on how many rows exist for that command.
    /// </summary>
    private void RefreshCanAddHotKey()
    {
        // Build a count per command name for O(1) lookup
        var countByCommand = _rows
            .GroupBy(r => r.CommandName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (var row in _rows)
        {
            // Every row of a command shares the same count; with five rows, "+" is disabled on all
            // of them.
            row.CanAddHotKey = countByCommand.TryGetValue(row.CommandName, out int rowCount)
                               && rowCount < MaxHotkeysPerCommand;
        }
    }

    /// <summary>
    /// Re-evaluates Save button availability whenever a row's validation state changes.
    /// </summary>
    private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HotkeyRowViewModel.ValidationMessage))
            SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Recomputes conflict flags for all rows after bulk load/reset operations.
    /// </summary>
    private void RefreshConflictFlags()
    {
        // Conflicts are computed over every assigned row; flags are only refreshed after load and
        // reset, not as the user edits.
        var conflictingHotKeys = new HashSet<HotKey>(
            HotKeySettingsService.GetConflicts(
                _rows
                    .Where(r => r.CurrentHotKey is not null)
                    .Select(r => r.CurrentHotKey!)
                    .ToList())
                .SelectMany(g => g));

        foreach (var row in _rows)
            row.HasConflict = row.CurrentHotKey is not null
                              && conflictingHotKeys.Contains(row.CurrentHotKey);
    }


    /// <summary>
    /// Collects all hotkeys from grid rows, persists them to <see cref="UserAppSettings"/>,
    /// and publishes <see cref="RequestSaveUserSettingsEvent"/> to trigger disk persistence.
    /// Applies hotkey overrides to the appropriate commands.
    /// </summary>
    /// <summary>
    /// Keys that only modify another key; pressing one alone assigns nothing yet.
    /// </summary>
    private static readonly HashSet<string> ModifierKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "LeftShift", "RightShift", "LeftCtrl", "RightCtrl", "LeftAlt", "RightAlt", "System",
    };

    /// <summary>
    /// Assigns the pressed key combination to the selected row. A reserved key, or a combination
    /// another command already holds, is refused with a message on the row (which blocks Save until
    /// the row is left or given a valid key); a valid key clears the message.
    /// </summary>
    public void CaptureHotKey(string key, bool shiftPressed, bool ctrlPressed, bool altPressed)
    {
        var row = SelectedRow;
        if (row is null || string.IsNullOrEmpty(key) || ModifierKeys.Contains(key))
            return;

        var proposed = new HotKey
        {
            CommandName = row.CommandName,
            Key = key,
            ShiftPressed = shiftPressed,
            CtrlPressed = ctrlPressed,
            AltPressed = altPressed,
        };

        if (HotKeySettingsService.IsReserved(proposed))
        {
            row.ValidationMessage = $"{proposed} is reserved";
            return;
        }

        var others = _rows.Where(r => !ReferenceEquals(r, row) && r.CurrentHotKey is not null)
                          .Select(r => r.CurrentHotKey!).ToList();
        if (!HotKeySettingsService.Validate(proposed, others))
        {
            var holder = _rows.First(r => !ReferenceEquals(r, row) && proposed.Equals(r.CurrentHotKey));
            row.ValidationMessage = $"{proposed} is already used by {holder.DisplayName}";
            return;
        }

        row.CurrentHotKey = proposed;
        row.ValidationMessage = string.Empty;
        RefreshConflictFlags();
    }

    private void ExecuteSave()
    {
        // Unassigned rows are skipped, so a command with only empty rows saves no hotkeys and has
        // none applied.
        var all = new List<HotKey>();

        var commandGroups = _rows.GroupBy(r => r.CommandName, StringComparer.OrdinalIgnoreCase);
        foreach (IGrouping<string, HotkeyRowViewModel>? group in commandGroups)
        {
            List<HotKey> assigned = group
                .Where(r => r.CurrentHotKey is not null)
                .Select(r => r.CurrentHotKey!)
                .ToList();
            all.AddRange(assigned);
        }
        // The settings object is updated in memory first; the published event then asks for it to
        // be written out, before the hotkeys are applied.
        _userAppSettings.HotKeys = all;
        _eventAggregator.GetEvent<RequestSaveUserSettingsEvent>().Publish();

        // Apply hotkey overrides after saving to settings
        _appState.ApplyHotKeys(all);

        NavigateBack();
    }

    /// <summary>
    /// Replaces all grid rows with the application default hotkeys.
    /// Up to <see cref="MaxHotkeysPerCommand"/> defaults per command are loaded into separate rows.
    /// </summary>
    private void ExecuteResetToDefaults()
    {
        // Unsubscribe from existing rows to avoid handler leaks
        foreach (var row in _rows)
            row.PropertyChanged -= OnRowPropertyChanged;
        _rows.Clear();

        var defaultsByCommand = _appState.GetDefaultHotKeys()
            .GroupBy(h => h.CommandName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Take(MaxHotkeysPerCommand).ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var info in _appState.GetCommandInfos())
        {
            defaultsByCommand.TryGetValue(info.Name, out var commandDefaults);
            if (commandDefaults is null || commandDefaults.Count == 0)
            {
                CreateAndAddRow(info.Name, info.DisplayName, info.Description, null);
            }
            else
            {
                foreach (var hk in commandDefaults)
                    CreateAndAddRow(info.Name, info.DisplayName, info.Description, hk);
            }
        }

        // Cleared so no row from before the reset stays selected and captures keys.
        SelectedRow = null;
        RefreshCanAddHotKey();
        RefreshConflictFlags();
        // Rows are replaced without any ValidationMessage change, so Save must be re-evaluated
        // explicitly.
        SaveCommand.RaiseCanExecuteChanged();
    }
}
