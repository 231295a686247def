/*
 * Edits a 2D XY property the way Coords edits XYZ, but without levels or the read-only override.
 * SetPropertyInfo takes the original XY into fieldValue and binds the control to itself. The X and
 * Y getters return null while the selection has mixed values that have not been edited. Each
 * setter converts the typed length, stores it and sends a Coords.CoordEdit with index 0 or 1
 * through StartInputTimer and EndTimer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using DomainData.DrawingEntity;
using UIToolbars.PropertyPanels.Controllers;
using static DomainData.Project.Units;
using XY = DomainData.DrawingEntity.XY;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public partial class CoordsXY : BasePropertyView
  {
    private XY fieldValue;

    public CoordsXY()
    {
      InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo PropertyInfo)
    {
      base.SetPropertyInfo(PropertyInfo);
      // A null PropertyInfo returns before DataContext is set, so the bindings stay inactive.
      if (PropertyInfo == null)
        return;
      if (PropertyInfo.OriginalValue is XY xy)
        fieldValue = xy;
      base.DataContext = this;
    }

    public double? XValue
    {
      get
      {
        double? xvalue;
        // Null leaves the box blank while the selected objects differ on X and the user has not
        // edited it.
        if (PropertyInfo != null && HasMixedValuesOnComponent(0) && !MixedValuesEdited)
        {
          xvalue = new double?();
        }
        else
        {
          xvalue = ShowValue(fieldValue.X, UnitKind.Length);
        }
        return xvalue;
      }
      set
      {
        // An empty box arrives as null and leaves the coordinate unchanged.
        if (!value.HasValue)
          return;
        fieldValue.X = ReadValue(value.Value, UnitKind.Length);
        StartInputTimer(new Coords.CoordEdit(0, fieldValue.X));
        EndTimer();
      }
    }

    public double? YValue
    {
      get
      {
        double? yvalue;
        if (PropertyInfo != null && HasMixedValuesOnComponent(1) && !MixedValuesEdited)
        {
          yvalue = new double?();
        }
        else
        {
          yvalue = ShowValue(fieldValue.Y, UnitKind.Length);
        }
        return yvalue;
      }
      set
      {
        if (!value.HasValue)
          return;
        fieldValue.Y = ReadValue(value.Value, UnitKind.Length);
        StartInputTimer(new Coords.CoordEdit(1, fieldValue.Y));
        EndTimer();
      }
    }

    /// <summary>
    /// Returns true if any container's XY differs from fieldValue by more than 1E-05 on the given
    /// component (0 or 1); values that are not XY are skipped.
    /// </summary>
    private bool HasMixedValuesOnComponent(int component)
    {
      foreach (PropertyContainer propertyContainer in PropertyInfo.GetPropertyContainers())
      {
        if (propertyContainer.GetValue() is XY xy)
        {
          if (component == 0 && Math.Abs(xy.X - fieldValue.X) > 1E-05)
            return true;
          if (component == 1 && Math.Abs(xy.Y - fieldValue.Y) > 1E-05)
            return true;
        }
      }
      return false;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Return commits the text through the binding, which runs the setter, and then calls
      // EndTimer.
      if (e.Key != Key.Return || !(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
      EndTimer();
    }
  }
}
