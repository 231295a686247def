/*
 * Edits the Average of a Criteria value as a percentage. The getter turns the stored value into
 * display units with Units.ShowValue. The setter converts typed input back with ReadValue, stores
 * it on the same Criteria and passes the whole object to the debounced input timer.
 */
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;
using DomainData.Calc;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for CalcCriteriaProperty.xaml
/// </summary>
public partial class CalcCriteriaProperty : BasePropertyView
{

    public CalcCriteriaProperty( )
    {
        this.InitializeComponent( );
        average = null;
    }
    public override void SetPropertyInfo( Controllers.PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );

        if ( PropertyInfo == null )
        {
            return;
        }

        // When OriginalValue is a Criteria, the editor keeps that same instance, so edits change
        // it in place before the timer writes it.
        if ( PropertyInfo.OriginalValue is Criteria value )
        {
            fieldValue = value;
            average = value?.Average;
        }
        else
        {
            // A fresh Criteria gives the setter an object to write into, and a null average leaves
            // the field empty until the user types.
            fieldValue = new Criteria( 0 );
            average = null;
        }
        DataContext = this;
    }

    private Criteria fieldValue = null!;
    private float? average;
    public float? FieldValue
    {
        get
        {
            // After the first edit MixedValuesEdited is true, so the typed value is shown even
            // though the property still reports mixed values.
            if ( PropertyInfo != null && PropertyInfo.HasMixedValues( ) && !MixedValuesEdited )
            {// Mixed values, so no base value to show.
                return null;
            }
            if ( average == null )
            {
                return null;
            }
            return (float)DomainData.Project.Units.ShowValue( (double)average.Value, DomainData.Project.Units.UnitKind.Percent );
        }
        set
        {
            // A null input, such as a cleared field, is ignored and no write is scheduled.
            if ( value != null && fieldValue != null )
            {
                average = (float)DomainData.Project.Units.ReadValue( (double)value.Value, DomainData.Project.Units.UnitKind.Percent );
                fieldValue.Average = average.Value;
                StartInputTimer( fieldValue );
            }
        }
    }
}
