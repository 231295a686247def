/*
 * Edits a float property through a double binding, without unit conversion. The getter returns
 * null while values are mixed and unedited. The setter casts to float, then calls StartInputTimer
 * and EndTimer. Pressing Return commits the text and ends the timer.
 */
using System.Windows;
using System.Windows.Input;
using DomainData.DrawingEntity;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
  public partial class FloatNullableProperty : BasePropertyView
  {
    private float? fieldValue;

    public FloatNullableProperty()
    {
      InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo PropertyInfo)
    {
      base.SetPropertyInfo(PropertyInfo);
      if (PropertyInfo == null)
        return;
      // If the original value is not a float, fieldValue stays null and the box starts empty.
      if (PropertyInfo.OriginalValue is float originalValue)
        fieldValue = originalValue;
      base.DataContext = this;
    }

    public double? FieldValue
    {
      get
      {
        if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
          return new double?();
        return fieldValue;
      }
      set
      {
        if (!value.HasValue)
          return;
        // The cast rounds to float precision; for example, 0.1 is stored as about 0.10000000149.
        fieldValue = (float) value.Value;
        StartInputTimer(fieldValue);
        EndTimer();
      }
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return || !(sender is System.Windows.Controls.TextBox textBox))
        return;
      textBox.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty)?.UpdateSource();
      EndTimer();
    }
  }
}
