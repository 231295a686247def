/*
 * Editor for a System.Drawing.Color property. Transparent marks a mixed selection and is never
 * written back, and every other picked colour goes straight to PropertyInfo.UpdateValue.
 * IsMaterial is set when the property's Category is exactly "Material".
 */
using System.ComponentModel;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for ColorProperty
/// </summary>
public partial class ColorProperty : BasePropertyView
{
    public ColorProperty( )
    {
        this.InitializeComponent( );
    }
    public override void SetPropertyInfo( PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );

        if ( PropertyInfo == null )
        {
            return;
        }
        // Mixed values show as Transparent, which ColorChanged filters out again.
        if ( PropertyInfo.HasMixedValues( ) )
        {
            Selected = System.Drawing.Color.Transparent;
        }
        else
        {
            // A non-Color original value leaves Selected as it was, which starts as Color.Empty.
            if ( PropertyInfo.OriginalValue is System.Drawing.Color value )
            {
                Selected = value;
            }
        }
        IsMaterial = PropertyInfo.Category == "Material";

        DataContext = this;
    }

    public bool IsMaterial { get; set; }

    /// <summary>
    /// Selected raises no change event, so it is set before DataContext for the binding to read it.
    /// </summary>
    public System.Drawing.Color Selected { get; set; }

    private void ColorChanged( object sender, System.Windows.RoutedPropertyChangedEventArgs<System.Drawing.Color> e )
    {
        // Picking Transparent writes nothing, so the mixed display cannot overwrite real colours.
        if ( e.NewValue != System.Drawing.Color.Transparent )
        {
            PropertyInfo?.UpdateValue( e.NewValue );
        }
    }
}
