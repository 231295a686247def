/*
 * Edits a VisualReflectance as whole percentages through XAML bindings to this view's own
 * properties. The percentage fields send changes through an input timer, which Enter or losing
 * focus ends early. The diffuse checkbox updates the property immediately. When the property holds
 * mixed values, the fields show blank.
 */
using DomainData.Entity;
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for VisualReflectanceProperty.xaml
    /// </summary>
    public partial class VisualReflectanceProperty : BasePropertyView
    {
        /// <summary>
        /// The reflectance being edited; the setters below do nothing while it is null.
        /// </summary>
        private VisualReflectance fieldValue = default!;

        public VisualReflectanceProperty()
        {
            InitializeComponent();
        }

        /// <summary>
        /// If the original value is not a VisualReflectance, fieldValue keeps whatever it held
        /// before.
        /// </summary>
        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);

            if (PropertyInfo == null)
            {
                return;
            }

            if (PropertyInfo.OriginalValue is VisualReflectance value)
            {
                fieldValue = value;
            }

            // Bindings in the XAML target this view's own properties.
            DataContext = this;
        }

        public int? ReflectanceValue
        {
            get
            {
                // Mixed values show as empty until MixedValuesEdited is set.
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                {
                    return null;
                }

                // The stored fraction is shown as a percentage, so 0.35 displays as 35; a null
                // fieldValue converts to 0.
                return Convert.ToInt16(fieldValue?.Reflectance * 100);
            }
            set
            {
                if (fieldValue != null)
                {
                    // Set to null if value is null so that it will use the inherited value.
                    var newRef = !value.HasValue ? null : (float?)value.Value / 100f;
                    // For example, entering 35 stores 0.35f as the user override.
                    fieldValue.UserReflectance = newRef;
                    // The change goes to StartInputTimer instead of being applied immediately.
                    StartInputTimer(fieldValue);
                }
            }
        }

        public int? TransmittanceValue
        {
            get
            {
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                {
                    return null;
                }

                return Convert.ToInt16(fieldValue?.Transmittance * 100);
            }
            set
            {
                if (value.HasValue && fieldValue != null)
                {
                    // Only edit transmittance when the material already transmits light.
                    // This stops them from creating really annoying glass visual reflectances.
                    if (fieldValue.Transmittance > 0)
                    {
                        // Entering 20 stores 0.2f; while Transmittance is 0, input is dropped.
                        fieldValue.Transmittance = value.Value / 100f;
                        StartInputTimer(fieldValue);
                    }
                }
            }
        }

        public bool? IsDiffuse
        {
            get
            {
                // Unlike the percentage fields, this one stays blank for mixed values even after
                // MixedValuesEdited is set.
                if (PropertyInfo != null && PropertyInfo.HasMixedValues())
                {
                    return null;
                }

                return fieldValue?.IsDiffuseTransmittance;
            }
            set
            {
                if (value.HasValue && fieldValue != null)
                {
                    fieldValue.IsDiffuseTransmittance = value.Value;
                    // Checkbox changes bypass the input timer.
                    PropertyInfo?.UpdateValue(fieldValue);
                }
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter ends the pending timer so a typed value is applied without waiting.
                this.EndTimer();
            }
        }

        private void TextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            this.EndTimer();
        }
    }
}
