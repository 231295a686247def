/*
 * Edits one float value of the selected objects through a bound text box. SetPropertyInfo loads
 * the original float into a backing field and then makes the view its own DataContext. FieldValue
 * feeds the box and passes each accepted entry to the base class through StartInputTimer, followed
 * at once by EndTimer. Pressing Enter first forces the pending text through the binding.
 */
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for FloatProperty.xaml
    /// </summary>
    public partial class FloatProperty : BasePropertyView
    {
        public FloatProperty()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps its previous value, 0 at first, when OriginalValue is not a float.
        /// </summary>
        private float fieldValue;

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            if (PropertyInfo.OriginalValue is float)
            {
                fieldValue = (float)PropertyInfo.OriginalValue;
            }
            DataContext = this;
        }

        public float? FieldValue
        {
            get
            {
                // Null leaves the box blank while the objects disagree, until the user edits it.
                if (PropertyInfo is not null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                {
                    return null;
                }
                return fieldValue;
            }
            set
            {
                if (value.HasValue)
                {
                    fieldValue = (float)value;
                    StartInputTimer(fieldValue);
                    EndTimer();
                }
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var textBox = sender as TextBox;
                if (textBox is not null)
                {
                    // TextBox.Text bindings update their source only on focus loss unless the XAML
                    // sets otherwise, so this pushes the typed text into FieldValue before
                    // EndTimer runs.
                    var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
                    bindingExpression?.UpdateSource();
                    EndTimer();
                }
            }
        }
    }
}
