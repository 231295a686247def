using DomainLogic.Services;
using Prism.Commands;
using Prism.Mvvm;

namespace UIToolbars.HotkeySettings;

/// <summary>
/// View model for a single row in the hotkey settings DataGrid.
/// </summary>
internal class HotkeyRowViewModel : BindableBase
{
    private string _validationMessage = string.Empty;
    private HotKey? _currentHotKey;
    private bool _hasConflict;
    private bool _canAddHotKey = true;

    /// <summary>
    /// Gets the command name identifier.
    /// </summary>
    public string CommandName { get; }

    /// <summary>
    /// Gets the user-friendly display name of the command.
    /// </summary>
    public string DisplayName { get; }

    /// <summary>
    /// Gets the description of the command.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// Gets or sets the current hotkey assigned to this command. Null if unassigned.
    /// </summary>
    public HotKey? CurrentHotKey
    {
        get => _currentHotKey;
        set
        {
            // SetProperty raises only when the value changes, but the derived display and sort
            // properties are raised unconditionally so the grid text and sort order stay in step
            // with the hotkey.
            SetProperty(ref _currentHotKey, value);
            RaisePropertyChanged(nameof(HotKeyDisplay));
            RaisePropertyChanged(nameof(HotKeySortKey));
        }
    }

    /// <summary>
    /// Gets or sets whether this row has a hotkey conflict with another command.
    /// </summary>
    public bool HasConflict
    {
        get => _hasConflict;
        set => SetProperty(ref _hasConflict, value);
    }

    /// <summary>
    /// Gets or sets the validation message displayed when a hotkey is invalid.
    /// </summary>
    public string ValidationMessage
    {
        get => _validationMessage;
        set
        {
            // HasValidationMessage is derived from this field, so it is raised alongside; the
            // settings view model listens for ValidationMessage changes to re-evaluate Save.
            SetProperty(ref _validationMessage, value);
            RaisePropertyChanged(nameof(HasValidationMessage));
        }
    }

    /// <summary>
    /// Gets whether this row has a validation message.
    /// </summary>
    public bool HasValidationMessage => !string.IsNullOrEmpty(_validationMessage);

    /// <summary>
    /// Gets or sets whether the "+" button is enabled, meaning this command has fewer than 5 hotkey rows.
    /// </summary>
    public bool CanAddHotKey
    {
        get => _canAddHotKey;
        set
        {
            // The "+" button's enabled state comes from the command's CanExecute, which reads this
            // field, so the command is told to re-query only when the value actually changes.
            if (SetProperty(ref _canAddHotKey, value))
                AddHotKeyCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Gets a display-ready string for the current hotkey.
    /// </summary>
    public string HotKeyDisplay => CurrentHotKey?.ToString() ?? "Unassigned";

    /// <summary>
    /// Gets the sort key for the hotkey column — uses the Key string for consistent ordering.
    /// </summary>
    public string HotKeySortKey => CurrentHotKey?.Key ?? string.Empty;

    /// <summary>
    /// Gets the command to clear this row's hotkey assignment.
    /// </summary>
    public DelegateCommand ClearHotKeyCommand { get; }

    /// <summary>
    /// Gets the command to add a new blank hotkey row for this command.
    /// </summary>
    public DelegateCommand AddHotKeyCommand { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="HotkeyRowViewModel"/> class.
    /// </summary>
    /// <param name="commandName">The command name identifier.</param>
    /// <param name="displayName">The user-friendly display name.</param>
    /// <param name="description">The command description.</param>
    /// <param name="currentHotKey">The current hotkey, or null if unassigned.</param>
    /// <param name="addHotKeyCallback">Callback invoked when this row's "+" button is pressed.</param>
    public HotkeyRowViewModel(string commandName, string displayName, string description, HotKey? currentHotKey, Action addHotKeyCallback)
    {
        CommandName = commandName;
        DisplayName = displayName;
        Description = description;
        // Assigned to the field, not the property, so construction raises no change notifications
        // before anyone is subscribed.
        _currentHotKey = currentHotKey;
        // Clearing also wipes any validation message, which re-enables Save if this row was the
        // only one blocking it.
        ClearHotKeyCommand = new DelegateCommand(() =>
        {
            CurrentHotKey = null;
            ValidationMessage = string.Empty;
        });
        // The callback is supplied by the owning view model, which decides where the new row goes;
        // this row only gates it through CanAddHotKey.
        AddHotKeyCommand = new DelegateCommand(
            addHotKeyCallback,
            () => _canAddHotKey);
    }
}
