/*
 * Shows one command button inside a property view. SetPropertyInfo takes a CommandProperty from
 * the property's original value to fill the icon, text and tooltip, and a click sends its command
 * id through the property's parent group.
 */
using DomainLogic.DesignCommands.Properties;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

public partial class ActionToolbarItem : BasePropertyView
{
    private DomainLogic.DesignCommands.Properties.CommandProperty buttonProp;

    public ActionToolbarItem()
    {
        InitializeComponent();
    }

    public override void SetPropertyInfo(PropertyInfo propertyInfo)
    {
        base.SetPropertyInfo(propertyInfo);
        if (propertyInfo?.OriginalValue is DomainLogic.DesignCommands.Properties.CommandProperty cb)
        {
            buttonProp = cb;
            // Falls back to the "Icon_design" resource key when no icon key is given.
            string key = cb.IconKey ?? "Icon_design";
            ActionButton.SetResourceReference(UITheme.Controls.ImageButton.ImageSourceProperty, key);
            ActionButton.Text = cb.Text;
            ActionButton.ToolTip = cb.Tooltip;
        }
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Clicks before a CommandProperty has been set do nothing.
        if (buttonProp == null) return;
        PropertyInfo?.Parent?.SendCommand(buttonProp.CommandId);
    }
}
