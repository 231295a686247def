/*
 * Presents a UserRegion's height, label and elevation for direct editing, plus a command
 * descriptor for editing the outline. GetEntity returns the region unchanged, and all setters
 * write straight to it.
 */
using DomainLogic.DesignCommands.Properties;

using Task = System.Threading.Tasks.Task;

using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Entity;


namespace UIToolbars.PropertyPanels.EntityWrappers;

[System.ComponentModel.DisplayName("User Region")]
internal class RoomWrapper : IEntityWrap
{
    private readonly UserRegion region;

    public RoomWrapper(UserRegion region)
    {
        this.region = region;
    }

    public IEntity GetEntity(IProjectData data)
    {
        return region;
    }

    [System.ComponentModel.DisplayName("Edit")]
    [System.ComponentModel.Category("Actions")]
    public CommandProperty Command { get; } = new CommandProperty() { CommandId = "editroom", Text = "Edit Outline", Tooltip = "Edit room outline", IconKey = "Icon_polygon" };

    [System.ComponentModel.DisplayName("Height")]
    public double Height { get => region.Height; set => region.Height = value; }

    [System.ComponentModel.DisplayName("Label")]
    public string Label { get => region.Label; set => region.Label = value; }

    /// <summary>
    /// Elevation has no attributes, so the editor shows it under its property name.
    /// </summary>
    public double Elevation { get => region.Elevation; set => region.Elevation = value; }
}
