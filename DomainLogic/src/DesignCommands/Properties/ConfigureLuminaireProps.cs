using System.ComponentModel;
using DomainData.Project;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Sheet of the luminaire configurator in the symbol designer: the preset (pole-top, single,
/// twin ...), the arm length and the pole. The *Raw lengths are in project units (feet); ArmLength
/// and PoleHeight show them in the user's length unit. Changing the preset raises PropertyChanged
/// with an empty name, which the designer takes as a full recompose.
/// </summary>
public class ConfigureLuminaireProps : BaseCmdProperties
{
    private LuminairePresetDefinition? selectedPreset;
    private double armLengthRaw;
    private double poleHeightRaw;
    private bool showPole;
    private bool hasHeads;

    public ConfigureLuminaireProps() : base("Configure Luminaire") { }

    [DisplayName("Preset")]
    [Category("Configuration")]
    public LuminairePresetDefinition? SelectedPreset
    {
        get => selectedPreset;
        set
        {
            if (selectedPreset == value) return;
            selectedPreset = value;
            OnPropertyChanged(string.Empty);
        }
    }

    [Browsable(false)]
    public double ArmLengthRaw
    {
        get => armLengthRaw;
        set
        {
            if (SetProperty(ref armLengthRaw, Math.Max(0, value)))
                OnPropertyChanged(nameof(ArmLength));
        }
    }

    [DisplayName("Arm Length")]
    [Category("Configuration")]
    [Description("Length")]
    public double ArmLength
    {
        get => Units.ShowValue(armLengthRaw, Units.UnitKind.Length);
        set => ArmLengthRaw = Units.ReadValue(value, Units.UnitKind.Length);
    }

    [DisplayName("Show Pole")]
    [Category("Pole")]
    public bool ShowPole
    {
        get => showPole;
        set => SetProperty(ref showPole, value);
    }

    [Browsable(false)]
    public double PoleHeightRaw
    {
        get => poleHeightRaw;
        set
        {
            if (SetProperty(ref poleHeightRaw, Math.Max(0, value)))
                OnPropertyChanged(nameof(PoleHeight));
        }
    }

    [DisplayName("Pole Height")]
    [Category("Pole")]
    [Description("Length")]
    public double PoleHeight
    {
        get => Units.ShowValue(poleHeightRaw, Units.UnitKind.Length);
        set => PoleHeightRaw = Units.ReadValue(value, Units.UnitKind.Length);
    }

    /// <summary>
    /// Whether the symbol has luminaire heads the preset can arrange.
    /// </summary>
    [Browsable(false)]
    public bool HasHeads
    {
        get => hasHeads;
        set => SetProperty(ref hasHeads, value);
    }

    /// <summary>
    /// Raises the change of the shown lengths after the length unit changed; the raw values stay.
    /// </summary>
    public void RefreshLengthDisplayValues()
    {
        OnPropertyChanged(nameof(ArmLength));
        OnPropertyChanged(nameof(PoleHeight));
    }
}
