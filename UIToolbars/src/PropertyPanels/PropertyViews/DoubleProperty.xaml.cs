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
      // The value is kept only when OriginalValue is a double. Visibility of "Elevation from
      // Level" is taken from the first container's parent only.
      if (PropertyInfo.OriginalValue is double num)
      {
        PropertyContainer propertyContainer = PropertyInfo.GetPropertyContainers().FirstOrDefault<PropertyContainer>();
        if (PropertyInfo.Name == "Elevation from Level" && propertyContainer?.Parent is IRevitHostInsert parent)
          Visible = parent.ElevationFromLevelVisible;
        fieldValue = num;
      }
      base.DataContext = (object) this;
    }

    public double? FieldValue
    {
      get
      {
        if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
          return new double?();
        double num = fieldValue;
        PropertyInfo? propertyInfo = PropertyInfo;
        // With no PropertyInfo the unit kind is None.
        UnitKind unitKind = propertyInfo != null ? propertyInfo.UnitType : UnitKind.None;
        return new double?(ShowValue(num, unitKind));
      }
      set
      {
        if (!value.HasValue)
          return;
        double? nullable1 = value;
        PropertyInfo? propertyInfo = PropertyInfo;
        double? nullable2 = nullable1;
        double num1 = (double) nullable2.Value;
        UnitKind unitKind = propertyInfo != null ? propertyInfo.UnitType : UnitKind.None;
        double sourceUnits = ReadValue(num1, unitKind);
        double fieldValue = this.fieldValue;
        // A value nearly equal to the stored one is dropped, so retyping the same number starts no
        // input timer.
        if (FloatMath.NearlyEqual(sourceUnits, fieldValue))
          return;
        double? nullable3 = value;
        double num3 = (double) nullable3.Value;
        PropertyInfo? propertyInfo1 = PropertyInfo;
        UnitKind unitKind1 = propertyInfo1 != null ? propertyInfo1.UnitType : UnitKind.None;
        double num4 = ReadValue(num3, unitKind1);
        this.fieldValue = num4;
        StartInputTimer((object) this.fieldValue);
        EndTimer();
      }
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Enter commits. The setter itself calls EndTimer, so this handler does not.
      if (e.Key != Key.Return || !(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }

    private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
      // Losing focus commits as well, so a value typed without pressing Enter is not lost.
      if (!(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
    }
  }
}
