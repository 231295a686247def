/*
 * Edits one long value of the selected objects through a bound text box. SetPropertyInfo loads the
 * original long and binds the view to itself. FieldValue feeds the box and hands each new number
 * to StartInputTimer, and pressing Enter or losing focus calls EndTimer.
 */
using System.Windows;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for LongProperty.xaml
    /// </summary>
    public partial class LongProperty : BasePropertyView
    {

        public LongProperty()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps its previous value, 0 at first, when OriginalValue is not a long.
        /// </summary>
        private long fieldValue;

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            long longValue;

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
                // Null leaves the box blank while the objects disagree, until the user edits it.
                if (PropertyInfo is not null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                {
                    return null;
                }
                return fieldValue;
            }
            set
            {
                // Null, as from cleared text, is ignored.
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
