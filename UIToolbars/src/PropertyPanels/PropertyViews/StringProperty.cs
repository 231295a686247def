/*
 * Edits a text property in a spell-checked text box. SetPropertyInfo takes the current string and
 * binds the view to itself. Every non-null edit from the binding is stored and handed to
 * StartInputTimer, and losing focus calls EndTimer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using UITheme.SpellCheck;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for StringProperty.xaml
    /// </summary>
    public partial class StringProperty : BasePropertyView
    {
        private string fieldValue;
        private bool spellCheckEnabled;

        public StringProperty()
        {
            InitializeComponent();
            // Starts empty so the getter's ToString has a value before any property is set.
            fieldValue = string.Empty;
            SpellCheckHelper.RegisterTextBox(ValueTextBox);
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            
            if (PropertyInfo == null)
                return;

            if (PropertyInfo.OriginalValue is String value)
            {
                fieldValue = value;
            }

            DataContext = this;
        }

        public string FieldValue
        {
            get
            {
                // Mixed selections show MixedValues until MixedValuesEdited becomes true.
                if (PropertyInfo != null && PropertyInfo.HasMixedValues() && !MixedValuesEdited)
                    return MixedValues;
                else
                    return fieldValue.ToString();
            }
            set
            {
                if (value != null)
                {
                    fieldValue = value;
                    StartInputTimer(fieldValue);
                }
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            EndTimer();
        }

        private void ValueTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Spell checking is switched on once, at first focus, rather than when the box is
            // created. The flag stops repeat calls.
            if (spellCheckEnabled)
                return;

            spellCheckEnabled = true;
            System.Windows.Controls.SpellCheck.SetIsEnabled(ValueTextBox, true);
        }
    }
}
