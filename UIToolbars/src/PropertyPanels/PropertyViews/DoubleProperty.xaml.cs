/*
 * Edits one double property in the unit kind that PropertyInfo reports, or UnitKind.None when
 * there is none. SetPropertyInfo stores the original value and, for the "Elevation from Level"
 * property, takes Visible from the first container's IRevitHostInsert parent. The FieldValue
 * setter ignores input that matches the current value, so committing unchanged text starts no
 * timer. Pressing Return or losing focus pushes the text to the binding.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using UIToolbars.PropertyPanels.Controllers;
using static DomainData.Project.Units;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public partial class DoubleProperty : BasePropertyView
  {
    private double fieldValue;

    public DoubleProperty()
    {
      InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo PropertyInfo)
    {
      base.SetPropertyInfo(PropertyInfo);
      if (PropertyInfo == null)
        return;
      if (PropertyInfo.OriginalValue is double originalValue)
      {
        // Only the first container is checked for visibility; with no containers the check is
        // skipped.
        PropertyContainer propertyContainer = PropertyInfo.GetPropertyContainers().FirstOrDefault<PropertyContainer>();
        if (PropertyInfo.Name == "Elevation from Level" && propertyContainer?.Parent is IRevitHostInsert parent)
          Visible = parent.ElevationFromLevelVisible;
        fieldValue = originalValue;
      }
      base.DataContext = this;
    }

    public double? FieldValue
    {
      get
      {
        if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
          return new double?();
        UnitKind unitKind = PropertyInfo != null ? PropertyInfo.UnitType : UnitKind.None;
        return ShowValue(fieldValue, unitKind);
      }
      set
      {
        if (!value.HasValue)
          return;
        UnitKind unitKind = PropertyInfo != null ? PropertyInfo.UnitType : UnitKind.None;
        double sourceUnits = ReadValue(value.Value, unitKind);
        // The comparison is made in stored units, after the typed value is converted back from
        // display units.
        if (FloatMath.NearlyEqual(sourceUnits, fieldValue))
          return;
        fieldValue = ReadValue(value.Value, unitKind);
        StartInputTimer(fieldValue);
        EndTimer();
      }
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return || !(sender is System.Windows.Controls.TextBox textBox))
        return;
      // Unlike the coordinate views, this handler calls no EndTimer; the setter calls it after a
      // change.
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }

    private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      if (!(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }
  }
}
