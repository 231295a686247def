using System.Drawing;

using DomainData.Calc;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Interaction logic for CalcLimitProperty
/// </summary>
public partial class CalcLimitProperty : BasePropertyView
{
    /// <summary>
    /// Assigned by SetPropertyInfo; ComboText and ColorChanged check it for null before writing.
    /// </summary>
    private CalcLimit fieldValue = null!;

    private Color selectedColor;

    private string operatorLabel = "<=";
    /// <summary>
    /// Lower limits offer Minimum and upper limits offer Maximum; a typed number is also accepted
    /// as a custom value.
    /// </summary>
    private static readonly string[] LowerItems = { "None", "Minimum" };
    private static readonly string[] UpperItems = { "None", "Maximum" };

    public CalcLimitProperty( )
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

        // A value that is not a CalcLimit is replaced by a new CalcLimit coloured
        // CalcLimit.DefaultLowerColor.
        fieldValue = PropertyInfo.OriginalValue as CalcLimit ?? new CalcLimit( ) { Color = CalcLimit.DefaultLowerColor };
        selectedColor = fieldValue.Color;

        // A name containing "Upper" (case-sensitive) gets ">=" and the Maximum list; any other
        // name gets "<=" and the Minimum list.
        operatorLabel = PropertyInfo.Name.Contains( "Upper" ) ? ">=" : "<=";
        // Assigns the field rather than the property, so loading the display text writes nothing
        // back.
        comboText = ModeToDisplayText( fieldValue );

        DataContext = this;
    }
    public string[] Items => operatorLabel == ">=" ? UpperItems : LowerItems;
    public string OperatorLabel => operatorLabel;

    public Color SelectedColor { get => selectedColor;
        set { selectedColor = value;
            RaisePropertyChanged( ); }
    }
    private string comboText = "None";
    public string ComboText
    {
        get => comboText;
        set
        {
            // The text is stored before it is checked, so invalid text stays shown while nothing
            // is written.
            comboText = value;
            if ( fieldValue == null ) return;

            // Words match without regard to case, and all three words are accepted whichever list
            // is shown.
            if ( string.Equals( value, "None", StringComparison.OrdinalIgnoreCase ) )
            {
                fieldValue.Mode = CalcLimitMode.None;
            }
            else if ( string.Equals( value, "Minimum", StringComparison.OrdinalIgnoreCase ) )
            {
                fieldValue.Mode = CalcLimitMode.Minimum;
            }
            else if ( string.Equals( value, "Maximum", StringComparison.OrdinalIgnoreCase ) )
            {
                fieldValue.Mode = CalcLimitMode.Maximum;
            }
            else // Custom number
            {
                const NumberStyles validStyles = NumberStyles.Float;
                // Parsed with the current culture and converted from display percent to the stored
                // unit, e.g. typing "12.5" stores ReadValue(12.5) as CustomValue.
                if ( float.TryParse( value, validStyles, CultureInfo.CurrentCulture, out float result ) )
                {
                    fieldValue.Mode = CalcLimitMode.Custom;
                    fieldValue.CustomValue = (float)DomainData.Project.Units.ReadValue( result, DomainData.Project.Units.UnitKind.Percent );
                }
                else
                { // not a valid value
                    // Invalid text leaves Mode, CustomValue and the stored property unchanged.
                    return;
                }
            }
            // Writes immediately through UpdateValue, not through the input timer.
            PropertyInfo?.UpdateValue( fieldValue );
        }
    }

    private void ColorChanged( object sender, RoutedPropertyChangedEventArgs<Color> e )
    {
        // A Transparent colour is never stored.
        if ( fieldValue != null && e.NewValue != System.Drawing.Color.Transparent )
        {
            fieldValue.Color = e.NewValue;
            PropertyInfo?.UpdateValue( fieldValue );
        }
    }
    private void ComboBox_PreviewKeyDown( object sender, KeyEventArgs e )
    {
        // Enter commits combo.Text through ComboText, moves focus to the next control and marks
        // the key handled.
        if ( e.Key == Key.Enter )
        {
            if ( sender is ComboBox combo )
            {
                ComboText = combo.Text;
                combo.MoveFocus( new System.Windows.Input.TraversalRequest( System.Windows.Input.FocusNavigationDirection.Next ) );
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Reverses ComboText for display. A custom value is rounded to three decimals before
    /// ShowValue, so a stored 0.12345 is shown as ShowValue(0.123).
    /// </summary>
    private string ModeToDisplayText( CalcLimit limit )
    {
        return limit.Mode switch
        {
            CalcLimitMode.None => "None",
            CalcLimitMode.Minimum => "Minimum",
            CalcLimitMode.Maximum => "Maximum",
            CalcLimitMode.Custom => DomainData.Project.Units.ShowValue( Math.Round( limit.CustomValue, 3 ), DomainData.Project.Units.UnitKind.Percent ).ToString( CultureInfo.CurrentCulture ),
            _ => "None"
        };
    }
}
