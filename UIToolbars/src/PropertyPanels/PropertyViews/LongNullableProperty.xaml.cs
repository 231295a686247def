/*
 * Edits a nullable long value through a bound text box. SetPropertyInfo loads a long original
 * value and binds the view to itself, FieldValue hands each new number to StartInputTimer, and
 * Enter or losing focus calls EndTimer.
 */
using System.Windows;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for LongNullableProperty.xaml
    /// </summary>
    public partial class LongNullableProperty : BasePropertyView
    {

        public LongNullableProperty()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Stays null, so the box stays blank, until a long original value is loaded.
        /// </summary>
        private long? fieldValue;

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            long longValue;

            // A null original value fails this test, leaving fieldValue as it was.
            if (PropertyInfo.OriginalValue is long)
            {
                longValue = (long)PropertyInfo.OriginalValue;
                fieldValue = longValue;
            }
            DataContext = this;
        }

        public long? FieldValue
        {
            get
            {
                if (PropertyInfo is not null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                {
                    return null;
                }
                return fieldValue;
            }
            set
            {
                // Null is ignored, so this editor cannot set the value back to null.
                if (value.HasValue)
                {
                    fieldValue = (long)value;
                    StartInputTimer(fieldValue);
                }
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EndTimer();
            }
        }
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            EndTimer();
        }
    }
}
