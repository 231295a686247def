/*
 * Shows a Guid property as a short id and copies the full Guid text to the clipboard when the id
 * is clicked.
 */
using System;
using System.Windows;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews
{
    /// <summary>
    /// Interaction logic for GuidProperty.xaml
    /// </summary>
    public partial class GuidProperty : BasePropertyView
    {
        public string Id { get; private set; } = "...";

        private string _fullId = "...";

        public GuidProperty()
        {
            InitializeComponent();
        }

        public override void SetPropertyInfo(PropertyInfo PropertyInfo)
        {
            base.SetPropertyInfo(PropertyInfo);
            if (PropertyInfo is null)
            {
                return;
            }

            Guid uIdentifier;

            if (PropertyInfo.HasMixedValues())
            {
                Id = MixedValues;
            }
            else if (PropertyInfo.OriginalValue is Guid)
            {

                uIdentifier = (Guid)PropertyInfo.OriginalValue;
                _fullId = uIdentifier.ToString();
                // Guid.ToString() gives the 36-character hyphenated form, so the first 8
                // characters are the hex digits before the first hyphen.
                Id = _fullId.Substring(0, 8);
            }
            DataContext = this;
        }

        private void GuidString_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // When the values are mixed, _fullId keeps whatever it held before, "..." at first.
            Clipboard.SetText(_fullId);
        }
    }
}
