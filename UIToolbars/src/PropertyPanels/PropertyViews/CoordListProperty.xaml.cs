/*
 * Read-only text view of a list of XYZ points. FieldValue builds the text each time it is read.
 * Mixed values show a placeholder triple. DistanceProps sources get one line per point with its
 * magnitude and unit. Other sources show only the first point followed by "..." until the
 * ToggleWrap command switches on FullList and raises PropertyChanged for FieldValue. Nothing is
 * written back.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for CoordList.xaml
/// </summary>
public partial class CoordListProperty : BasePropertyView
{

    public CoordListProperty( )
    {
        this.InitializeComponent( );
        // Created before any binding reads ToggleWrap, which has a private setter and raises no
        // change event.
        ToggleWrap = new Prism.Commands.DelegateCommand( ToggleWrapCmd );
    }

    /// <summary>
    /// An empty array makes FieldValue return "" before SetPropertyInfo or when OriginalValue is
    /// not a point list.
    /// </summary>
    private IList<DomainData.DrawingEntity.XYZ> fieldValue = new DomainData.DrawingEntity.XYZ[ 0 ];

    public Prism.Commands.DelegateCommand ToggleWrap { get; private set; }


    public override void SetPropertyInfo( Controllers.PropertyInfo PropertyInfo )
    {
        base.SetPropertyInfo( PropertyInfo );
        if ( PropertyInfo == null )
        {
            return;
        }
        if ( PropertyInfo.OriginalValue is IList<DomainData.DrawingEntity.XYZ> points )
        {
            fieldValue = points;
        }
        DataContext = this;
    }

    public string? FieldValue
    {
        get
        {
            if ( PropertyInfo != null && PropertyInfo.HasMixedValues( ) )
            { // Mixed values, so no base value to show.
                return "(" + MixedValues + ", " + MixedValues + ", " + MixedValues + ")";
            }
            StringBuilder builder = new StringBuilder( );
            foreach ( DomainData.DrawingEntity.XYZ value in fieldValue )
            {
                // DistanceProps sources always list every point, whatever FullList holds.
                if ( PropertyInfo != null 
                && PropertyInfo.SourceObject is DomainLogic.DesignCommands.Properties.DistanceProps )
                { // Distances - show the user units, and don't wrap!
                    builder.AppendLine( $"{FormatValue( value.Magnitude )} {PropertyInfo.UnitLabel} : "
                        + $"({FormatValue( value.X )}, {FormatValue( value.Y )}, {FormatValue( value.Z )})" );
                    continue;
                }
                // In collapsed mode the first point ends the loop; display values 1, 2, 0 give
                // "(1, 2, 0) ...", even for a one-point list.
                if ( !FullList )
                { 
                    builder.Append( $"({FormatValue( value.X )}, {FormatValue( value.Y )}, {FormatValue( value.Z )}) ..." );
                    break;
                }
                // AppendLine leaves a newline after the last point.
                builder.AppendLine( $"({FormatValue( value.X )}, {FormatValue( value.Y )}, {FormatValue( value.Z )})" );

            }
            return builder.ToString( );
        }
    }
    private static string FormatValue( double x )
    {
        // The check runs on the raw value before ShowValue, so tiny values within ±0.00001 print
        // as "0".
        if ( x < 0.00001 && x > -0.00001 )
        {
            return "0";
        }
        // "0.##" keeps at most two decimals and drops trailing zeros: 2.50 prints "2.5" and 1.006
        // prints "1.01".
        return $"{DomainData.Project.Units.ShowValue( x, DomainData.Project.Units.UnitKind.Distance ):0.##}";
    }
    public bool FullList { get; set; }

    private void ToggleWrapCmd( )
    {
        FullList = !FullList;
        // FullList raises no change event, so FieldValue is announced directly for the bound text
        // to rebuild.
        OnPropertyChanged( new PropertyChangedEventArgs( nameof( FieldValue ) ) );
    }

}
