/*
 * Button editor for a domain CommandProperty. The icon comes from a resource key, and a click
 * sends the command's CommandId to PropertyInfo.Parent.SendCommand rather than calling a handler
 * on the value.
 */
using DomainLogic.DesignCommands.Properties;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for CommandProperty.xaml
/// </summary>
public partial class CommandProperty : BasePropertyView
{
    private DomainLogic.DesignCommands.Properties.CommandProperty? buttonProp;

    public CommandProperty( )
    {
        InitializeComponent( );
    }

    public override void SetPropertyInfo( Controllers.PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );
        if ( PropertyInfo == null )
        {
            return;
        }

        if ( PropertyInfo.OriginalValue is DomainLogic.DesignCommands.Properties.CommandProperty commandValue )
        {
            buttonProp = commandValue;

            // "Icon_design" is used whenever the command gives no IconKey.
            string iconKey = commandValue.IconKey ?? "Icon_design";

            // SetResourceReference looks the key up in the resources dynamically, so the image
            // follows later changes to the resource dictionaries.
            ActionButton.SetResourceReference( UITheme.Controls.ImageButton.ImageSourceProperty, iconKey );
        }
        DataContext = this;
    }

    public string? ButtonText => buttonProp?.Text ?? "Click Me";

    public string? ButtonTooltip => buttonProp?.Tooltip ?? "Do Something";

    private void Button_Click( object sender, RoutedEventArgs e )
    {
        // Without a CommandProperty value, a click sends nothing.
        if ( buttonProp == null )
        {
            return;
        }
        // When PropertyInfo or its Parent is null, no command is sent.
        PropertyInfo?.Parent?.SendCommand( buttonProp.CommandId );
    }
}
