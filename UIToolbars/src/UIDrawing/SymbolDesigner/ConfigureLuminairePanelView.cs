/*
 * Backs the luminaire configuration panel. Its view model builds a fixed list of six presets, one
 * interior and five exterior, and subscribes to ConfiguratorModeEvent through the Prism event
 * aggregator. Each published ConfigureLuminaireProps then replaces Props and notifies bindings.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Prism.Events;
using Prism.Mvvm;
using DomainLogic.DesignCommands.Properties;
using UICore.Events;

namespace UIDrawing.SymbolDesigner;

public partial class ConfigureLuminairePanelView : UserControl
{
    public ConfigureLuminairePanelView()
    {
        InitializeComponent();
    }
}

public class ConfigureLuminairePanelViewModel : BindableBase
{
    public ObservableCollection<ConfigureLuminairePresetOption> PresetOptions { get; } = new();

    public ConfigureLuminairePanelViewModel(IEventAggregator eventAggregator)
    {
        PresetOptions.Add(new ConfigureLuminairePresetOption("Interior", "interiorsingle", "Single"));
        PresetOptions.Add(new ConfigureLuminairePresetOption("Exterior", "poletop", "Pole-Top"));
        PresetOptions.Add(new ConfigureLuminairePresetOption("Exterior", "single", "Single"));
        PresetOptions.Add(new ConfigureLuminairePresetOption("Exterior", "twin", "Double"));
        PresetOptions.Add(new ConfigureLuminairePresetOption("Exterior", "triple", "Triple"));
        PresetOptions.Add(new ConfigureLuminairePresetOption("Exterior", "quad", "Quad"));

        eventAggregator.GetEvent<ConfiguratorModeEvent>().Subscribe(OnConfiguratorModeChanged);
    }

    private ConfigureLuminaireProps? _props;
    public ConfigureLuminaireProps? Props
    {
        get => _props;
        // The setter is private, so Props changes only when the event delivers new props.
        private set => SetProperty(ref _props, value);
    }

    private void OnConfiguratorModeChanged(ConfigureLuminaireProps props)
    {
        Props = props;
    }
}

/// <summary>
/// Id is the internal preset key, which can differ from the label shown, as with "twin" shown as
/// "Double"; GroupName sorts presets under Interior or Exterior.
/// </summary>
public sealed record ConfigureLuminairePresetOption(string GroupName, string Id, string DisplayName);
