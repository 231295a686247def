/*
 * Base sheet of the luminaire placement commands: the product with an Add button for a photometric
 * file, mounting height, three orientation angles and three ceiling-grid switches. The grid
 * switches are virtual so derived sheets can override them as hidden properties; only
 * ProductDefinitionId notifies the panel on change.
 */
using System.ComponentModel;

namespace DomainLogic.DesignCommands.Properties;

/// <summary>
/// Property sheet for placing one luminaire: the product, its mounting height and its orientation
/// in degrees. The grid options align the placement to a detected ceiling grid.
/// </summary>
public class PlaceLuminaireProps : BaseCmdProperties
{
    private Guid productDefinitionId;

    [DisplayName("Luminaire")]
    [Category("Luminaire")]
    public Guid ProductDefinitionId
    {
        get => productDefinitionId;
        set => SetProperty(ref productDefinitionId, value);
    }

    [DisplayName("New Luminaire")]
    [Category("Luminaire")]
    public ButtonProperty AddNewLuminiare { get; } = new ButtonProperty { Text = "Add", Tooltip = "Add a luminaire from a photometric file" };

    [DisplayName("Mounting Height")]
    [Category("Placement")]
    [Description("Length")]
    public double MountingHeight { get; set; } = 8;

    [DisplayName("Orientation")]
    [Category("Placement")]
    public double Orientation { get; set; }

    [DisplayName("Tilt")]
    [Category("Placement")]
    public double Tilt { get; set; }

    [DisplayName("Roll")]
    [Category("Placement")]
    public double Roll { get; set; }

    /// <summary>
    /// All three grid switches default to true; a subclass override that hides one also replaces
    /// its initial value, since the override has its own backing field.
    /// </summary>
    [DisplayName("Snap to Grid Spacing")]
    [Category("Ceiling Grid")]
    public virtual bool GridSpacing { get; set; } = true;

    [DisplayName("Align to Grid")]
    [Category("Ceiling Grid")]
    public virtual bool GridOrientation { get; set; } = true;

    [DisplayName("Grid Height")]
    [Category("Ceiling Grid")]
    public virtual bool GridHeight { get; set; } = true;

    public PlaceLuminaireProps(string name) : base(name) { }
}
