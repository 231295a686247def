/*
 * Presents a ProductInsert flagged as a Revit placeholder. The product id and display flags can be
 * edited. The base point and angles have getters only, so they are shown read-only. It offers no
 * action commands, and GetEntity returns the same insert.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using System;

namespace UIToolbars.PropertyPanels.EntityWrappers;

[System.ComponentModel.DisplayName("Revit Placeholder")]
internal class RevitPlaceholderWrapper : IEntityWrap
{    
    private readonly ProductInsert insert;

    public RevitPlaceholderWrapper(ProductInsert arrangement)
    {
        insert = arrangement;
    }

    public IEntity GetEntity(IProjectData data)
    {
        return insert;
    }

    [System.ComponentModel.DisplayName("Product")]
    public Guid ProductDefinitionId { get => insert.ProductDefinitionId; set => insert.ProductDefinitionId = value; }

    /// <summary>
    /// These have no setters, so the base point and angles can't be assigned through this wrapper.
    /// </summary>
    public XYZ Basepoint { get => insert.Basepoint; }

    [System.ComponentModel.Description("Degree")]
    public double Orientation { get => insert.Orientation; }

    [System.ComponentModel.Description("Degree")]
    public double Tilt { get => insert.Tilt; }

    [System.ComponentModel.Description("Degree")]
    public double Roll { get => insert.Roll; }

    [System.ComponentModel.DisplayName("Label")]
    [System.ComponentModel.Category("Display")]
    public bool ShowTag
    {
        get => insert.ShowTag;
        set
        {
            insert.ShowTag = value;
        }
    }

    [System.ComponentModel.DisplayName("Distribution")]
    [System.ComponentModel.Category("Display")]
    public bool Distribution
    {
        get => insert.ShowPhotometricWeb;
        set
        {
            insert.ShowPhotometricWeb = value;
        }
    }
}
