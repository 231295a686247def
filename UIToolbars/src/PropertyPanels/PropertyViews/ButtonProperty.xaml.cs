/*
 * Shows the domain ButtonProperty held in OriginalValue as a button with bound text and tooltip; a
 * click calls that object's OnClick.
 */
using DomainLogic.DesignCommands.Properties;
using Prism.Commands;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for ButtonProperty.xaml
/// </summary>
public partial class ButtonProperty : BasePropertyView
{
    private DomainLogic.DesignCommands.Properties.ButtonProperty? buttonProp;

    public ButtonProperty( )
    {
        this.InitializeComponent( );
    }
    public override void SetPropertyInfo( Controllers.PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );

        if ( PropertyInfo == null )
        {
            return;
        }
        // Any other value type leaves buttonProp null, so the button shows the fallback texts and
        // a click does nothing.
        if ( PropertyInfo.OriginalValue is DomainLogic.DesignCommands.Properties.ButtonProperty buttonValue )
        {
            buttonProp = buttonValue;
        }
        DataContext = this;
    }

    /// <summary>
    /// The fallback text appears when buttonProp or its Text is null.
    /// </summary>
    public string? ButtonText => buttonProp?.Text ?? "Click Me";

    public string? ButtonTooltip => buttonProp?.Tooltip ?? "Do Something";

    private void Button_Click( object sender, RoutedEventArgs e )
    {
        buttonProp?.OnClick( );
    }
}
