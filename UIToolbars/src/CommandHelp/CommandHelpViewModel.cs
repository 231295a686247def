using System.Collections.Generic;
using System.Linq;
using DomainLogic;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;

namespace UIToolbars.CommandHelp;

/// <summary>
/// The command reference window (Help, "Command Reference"): every designer command with its
/// description, hotkeys and what it can select; the search box filters by name and description,
/// and a command can be started from the list.
/// </summary>
public class CommandHelpViewModel : BindableBase
{
    private readonly IEventAggregator eventAggregator;
    private readonly IRegionManager regionManager;
    private readonly CommandInfo[] all;
    private string search = string.Empty;
    private CommandInfo? selectedCommand;

    public CommandHelpViewModel(AppState appState, IEventAggregator eventAggregator, IRegionManager regionManager)
    {
        this.eventAggregator = eventAggregator;
        this.regionManager = regionManager;
        all = appState.GetCommandInfos().OrderBy(c => c.DisplayName).ToArray();
        Commands = all.ToList();
        RunCommand = new DelegateCommand(Run, () => SelectedCommand != null).ObservesProperty(() => SelectedCommand);
    }

    public List<CommandInfo> Commands { get; private set; }

    public DelegateCommand RunCommand { get; }

    public CommandInfo? SelectedCommand
    {
        get => selectedCommand;
        set => SetProperty(ref selectedCommand, value);
    }

    /// <summary>Case-insensitive filter on the command's name, display name and description.</summary>
    public string Search
    {
        get => search;
        set
        {
            if (!SetProperty(ref search, value ?? string.Empty)) return;
            Commands = all.Where(c => search.Length == 0
                || c.Name.Contains(search, System.StringComparison.OrdinalIgnoreCase)
                || c.DisplayName.Contains(search, System.StringComparison.OrdinalIgnoreCase)
                || c.Description.Contains(search, System.StringComparison.OrdinalIgnoreCase)).ToList();
            RaisePropertyChanged(nameof(Commands));
        }
    }

    /// <summary>Shows the drawing and starts the selected command there.</summary>
    private void Run()
    {
        if (SelectedCommand == null) return;
        regionManager.RequestNavigate("Main", Views.DesignerView);
        EventHelper.CommandFactory(eventAggregator, SelectedCommand.Name);
    }
}
