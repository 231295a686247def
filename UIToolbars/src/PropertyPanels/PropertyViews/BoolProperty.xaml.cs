/*
 * Two-state editor for a bool property. SetPropertyInfo loads the starting value, the getter
 * returns null while the selection holds mixed values, and each non-null set writes straight to
 * PropertyInfo.UpdateValue without the input timer.
 */
using System.Windows;
using System.Windows.Controls;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for BoolProperty.xaml
/// </summary>
public partial class BoolProperty : BasePropertyView
{

    public BoolProperty( )
    {
        this.InitializeComponent( );
    }
    public override void SetPropertyInfo( Controllers.PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );

        // With no PropertyInfo, DataContext stays unset and nothing binds.
        if ( PropertyInfo == null )
        {
            return;
        }
        // A non-bool original value leaves fieldValue at false.
        if ( PropertyInfo.OriginalValue is bool bValue )
        {
            fieldValue = bValue;
        }
        // Assigned after fieldValue is loaded, so the bindings' first read sees the starting
        // value.
        DataContext = this;
    }

    private bool fieldValue;

    public bool? FieldValue
    {
        get
        {
            if ( PropertyInfo != null && PropertyInfo.HasMixedValues( ) )
            { // Mixed values, so no base value to show.
                return null;
            }
            return fieldValue;
        }
        set
        {
            // A null (indeterminate) value is ignored and nothing is written.
            if ( value != null )
            {
                fieldValue = value.Value;
                PropertyInfo?.UpdateValue( fieldValue );
            }
        }
    }

}
