/*
 * Edits one int value of the selected objects through a bound text box. SetPropertyInfo loads the
 * original int and binds the view to itself. FieldValue feeds the box and hands each new number to
 * StartInputTimer, and pressing Enter or losing focus calls EndTimer to finish the edit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for IntProperty.xaml
    /// </summary>
    public partial class IntProperty : BasePropertyView
    {

        public IntProperty()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps its previous value, 0 at first, when OriginalValue is not an int.
        /// </summary>
        private int fieldValue;

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            int intValue;

            if (PropertyInfo.OriginalValue is int)
            {
                intValue = (int)PropertyInfo.OriginalValue;
                fieldValue = intValue;
            }
            DataContext = this;
        }

        public int? FieldValue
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
                // A null value, as from cleared text, is ignored and fieldValue keeps its last
                // number.
                if (value.HasValue)
                {
                    fieldValue = (int)value;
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
        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            EndTimer();
        }
    }
}
