/*
 * Edits a 3D point property in the panel. SetPropertyInfo applies the read-only override, takes
 * the property's original XYZ into fieldValue and makes the control its own DataContext. The X, Y,
 * Z and AboveFloor properties convert between stored and displayed lengths. Each setter writes one
 * component, then passes a CoordEdit naming that component to StartInputTimer and calls EndTimer.
 * AboveFloor shows Z relative to the nearest entry in Levels, and its setter depends on the
 * ClosestLevel found by the last get.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using DomainData.DrawingEntity;
using DomainData.Entity.RevitProperties;
using UIToolbars.PropertyPanels.Controllers;
using static DomainData.Project.Units;
using XY = DomainData.DrawingEntity.XY;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public partial class Coords : BasePropertyView
  {
    public string AboveLabel { get; set; } = "Above Level";
    public string AboveTooltip { get; set; } = "Level Name";
    private List<Level> levels = new List<Level>();
    /// <summary>
    /// Point being edited; it starts as the property's original value and the setters overwrite
    /// single components before reporting each edit.
    /// </summary>
    private XYZ fieldValue;
    public System.Windows.Visibility ShowMountingHeight { get; set; } = Visibility.Collapsed;

    public Coords()
    {
      InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo PropertyInfo)
    {
      base.SetPropertyInfo(PropertyInfo);
      // Runs after the base call on the object just passed to it, so the base sees the same
      // PropertyInfo that may now be flagged read-only.
      PropertyInfo = OverrideLogicToForceReadOnly(PropertyInfo);
      if (PropertyInfo != null && PropertyInfo.OriginalValue is XYZ xyz)
        fieldValue = xyz;
      base.DataContext = this;
    }

    /// <summary>
    /// Sets ReadOnly only when the source is a ProductInsert that is a Revit placeholder, then
    /// returns the same object; null passes through unchanged.
    /// </summary>
    public static PropertyInfo? OverrideLogicToForceReadOnly(PropertyInfo? PropertyInfo)
    {
      if (PropertyInfo != null && PropertyInfo.SourceObject is ProductInsert sourceObject && sourceObject.IsRevitPlaceholder)
        PropertyInfo.ReadOnly = true;
      return PropertyInfo;
    }

    public double? XValue
    {
      get
      {
        double? xvalue;
        // Returning null leaves the box blank while the selected objects disagree on X; once
        // MixedValuesEdited is set, the local value is shown.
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
        // A null value (an empty box) is ignored, so clearing the text keeps the current
        // coordinate.
        if (!value.HasValue)
          return;
        fieldValue.X = ReadValue(value.Value, UnitKind.Length);
        // Index 0 tells the receiver of the edit that only X changed.
        StartInputTimer(new CoordEdit(0, fieldValue.X));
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
        StartInputTimer(new CoordEdit(1, fieldValue.Y));
        EndTimer();
      }
    }

    public double? ZValue
    {
      get
      {
        double? zvalue;
        if (PropertyInfo != null && HasMixedValuesOnComponent(2) && !MixedValuesEdited)
        {
          zvalue = new double?();
        }
        else
        {
          zvalue = ShowValue(fieldValue.Z, UnitKind.Length);
        }
        return zvalue;
      }
      set
      {
        if (!value.HasValue)
          return;
        fieldValue.Z = ReadValue(value.Value, UnitKind.Length);
        StartInputTimer(new CoordEdit(2, fieldValue.Z));
        EndTimer();
      }
    }

    public List<Level> Levels
    {
      get => levels;
      set
      {
        levels = value;
        // Only a non-empty list makes the mounting-height row visible; null or empty leaves
        // ShowMountingHeight as it was.
        if (levels == null || levels.Count <= 0)
          return;
        ShowMountingHeight = Visibility.Visible;
      }
    }

    /// <summary>
    /// Set by the AboveFloor getter and reused by its setter, so a typed height is measured from
    /// the level found when the value was last displayed.
    /// </summary>
    private Level? ClosestLevel { get; set; }

    public double? AboveFloor
    {
      get
      {
        double? aboveFloor;
        if (PropertyInfo != null && HasMixedValuesOnComponent(2) && !MixedValuesEdited)
        {
          aboveFloor = new double?();
        }
        else
        {
          // For example, if the closest level has Elevation 3000 and Z is 3450, the box shows 450
          // (converted to display units).
          ClosestLevel = Level.FindClosestLevel(levels, fieldValue.Z);
          AboveTooltip = $"Above {ClosestLevel?.Name ?? "Level"}";
          RaisePropertyChanged(nameof (AboveTooltip));
          if (ClosestLevel != null)
          {
            ShowMountingHeight = Visibility.Visible;
            aboveFloor = ShowValue(fieldValue.Z - ClosestLevel.Elevation, UnitKind.Length);
          }
          else
          {
            // With no level found, the height is plain Z and the mounting-height row is hidden.
            ShowMountingHeight = Visibility.Collapsed;
            aboveFloor = ShowValue(fieldValue.Z, UnitKind.Length);
          }
        }
        return aboveFloor;
      }
      set
      {
        if (!value.HasValue)
          return;
        if (ClosestLevel != null)
        {
          // This is the reverse of the getter: entering 450 over a level at 3000 stores Z = 3450.
          fieldValue.Z = ClosestLevel.Elevation + ReadValue(value.Value, UnitKind.Length);
        }
        else
        {
          fieldValue.Z = ReadValue(value.Value, UnitKind.Length);
        }
        StartInputTimer(new CoordEdit(2, fieldValue.Z));
        EndTimer();
      }
    }

    /// <summary>
    /// Compares the chosen component of every container's XYZ with fieldValue, using a 1E-05
    /// tolerance. It skips containers that do not hold an XYZ and returns true at the first
    /// difference. It dereferences PropertyInfo, so the callers check it for null first.
    /// </summary>
    private bool HasMixedValuesOnComponent(int component)
    {
      foreach (PropertyContainer propertyContainer in PropertyInfo.GetPropertyContainers())
      {
        if (propertyContainer.GetValue() is XYZ xyz)
        {
          if (component == 0 && Math.Abs(xyz.X - fieldValue.X) > 1E-05)
            return true;
          if (component == 1 && Math.Abs(xyz.Y - fieldValue.Y) > 1E-05)
            return true;
          if (component == 2 && Math.Abs(xyz.Z - fieldValue.Z) > 1E-05)
            return true;
        }
      }
      return false;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Return pushes the typed text to its binding source, which runs the matching setter, and
      // then calls EndTimer.
      if (e.Key != Key.Return || !(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
      EndTimer();
    }

    /// <summary>
    /// Names the changed component (0 = X, 1 = Y, 2 = Z) and its new value in stored units;
    /// CoordsXY uses it as well.
    /// </summary>
    internal class CoordEdit
    {
      public CoordEdit(int index, double value)
      {
        CoordIndex = index;
        Value = value;
      }

      public int CoordIndex { get; set; }

      public double Value { get; set; }
    }
  }
}
