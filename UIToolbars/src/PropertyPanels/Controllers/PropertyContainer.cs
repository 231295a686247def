/*
 * Binds one property descriptor to one object so that a property editor can read and write that
 * property on it. GetValue reads through the descriptor. SetValue writes directly when the
 * incoming value's runtime type is exactly the property type. Otherwise it reads the value as an
 * edit command: a CoordEdit changes one component of an XYZ or XY point, a FlipNormal flips the
 * parent's normal, and a Level copies its Id into the parent's LevelGuid. Any other type mismatch
 * throws.
 */
using DomainData.DrawingEntity;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using Prism.Mvvm;
using System;
using UIToolbars.PropertyPanels.EntityWrappers;
using UIToolbars.PropertyPanels.PropertyViews;
using static UIToolbars.PropertyPanels.PropertyViews.Coords;

namespace UIToolbars.PropertyPanels.Controllers;
public class PropertyContainer
{
    /// <summary>
    /// The descriptor and the object it is applied to; both are fixed at construction, so one
    /// container serves exactly one property of one object.
    /// </summary>
    private readonly System.ComponentModel.PropertyDescriptor propDesc;
    public readonly object Parent;    

    public PropertyContainer(System.ComponentModel.PropertyDescriptor prop, object obj)
    {
        propDesc = prop;
        Parent = obj;
    }
    public object GetValue()
    {
        return propDesc.GetValue(Parent);
    }
    public object SetValue(object value)
    {
        // value must be non-null because GetType is called on it. The comparison is exact, so an
        // instance of a derived type takes the conversion branches below rather than the direct
        // write.
        if (propDesc.PropertyType != value.GetType())
        {
            if (propDesc.PropertyType == typeof(DomainData.DrawingEntity.XYZ)
                && value is CoordEdit coordEdit)
            {
                // The current point is read, changed and then written back through the descriptor,
                // so the property setter runs whether XYZ is a class or a struct. Example: (1, 0,
                // 3) with CoordIndex 1 and Value 2.5 becomes (1, 2.5, 3).
                if (propDesc.GetValue(Parent) is DomainData.DrawingEntity.XYZ point)
                {
                    // Indexes 0, 1 and 2 select X, Y and Z. Any other index leaves the point
                    // unchanged, but it is still written back.
                    switch (coordEdit.CoordIndex)
                    {
                        case 0:
                            point.X = coordEdit.Value; break;
                        case 1:
                            point.Y = coordEdit.Value; break;
                        case 2:
                            point.Z = coordEdit.Value; break;
                    }

                    propDesc.SetValue(Parent, point);
                }
            }
            else if (propDesc.PropertyType == typeof(DomainData.DrawingEntity.XY)
             && value is CoordEdit coordEdit2)
            {
                if (propDesc.GetValue(Parent) is DomainData.DrawingEntity.XY point2)
                {
                    // An XY point has no third component, so index 2 or higher changes nothing
                    // here.
                    switch (coordEdit2.CoordIndex)
                    {
                        case 0:
                            point2.X = coordEdit2.Value; break;
                        case 1:
                            point2.Y = coordEdit2.Value; break;
                    }

                    propDesc.SetValue(Parent, point2);
                }
            }
            else if (propDesc.PropertyType == typeof(DomainData.DrawingEntity.XYZ)
                && value is NormalProperty.FlipNormal flipNormal
                && Parent is PlanerPolygon polygon)
            {
                polygon.FlipNormal();
            }
            else if (propDesc.PropertyType == typeof(DomainData.DrawingEntity.XYZ)
                && value is NormalProperty.FlipNormal flipGrid
                && Parent is CalcGridWrapper gridWrapper)
            {
                gridWrapper.FlipNormal();
            }
            else if (propDesc.PropertyType == typeof(Guid) && value is DomainData.Entity.RevitProperties.Level level)
            {
                if (Parent is ProductInsert insert)
                {
                    insert.LevelGuid = level.Id;
                }
                else if (Parent is ArrangmentRectangularByQuantity byQuantity)
                {
                    byQuantity.LevelGuid = level.Id;
                }
                else if (Parent is ArrangementRectangularBySpacing bySpacing)
                {
                    bySpacing.LevelGuid = level.Id;
                }
                else if (Parent is ArrangementLumenMethod lumenMethod)
                {
                    lumenMethod.LevelGuid = level.Id;
                }                
            }
            else
            {
                throw new NotImplementedException("PropertyContainer.SetValue not implemented for " + Parent.GetType().Name + " and " + value.GetType().Name);
            }
        }
        else
        {
            propDesc.SetValue(Parent, value);
        }

        // Every path that does not throw returns the same parent object.
        return Parent;
    }
}
