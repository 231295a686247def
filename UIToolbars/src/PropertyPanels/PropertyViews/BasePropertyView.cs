/*
 * Base class for the property editor controls, each bound to one PropertyInfo that SetPropertyInfo
 * supplies before the control is used. Derived views that take typed numbers call StartInputTimer
 * on each edit. That call restarts a 3-second timer, and when the timer fires the handler moves to
 * the UI dispatcher, stops the timer and passes the last stored value to PropertyInfo.UpdateValue.
 * EndTimer writes a pending value at once. The class also selects all of a text box's text when it
 * takes focus, lets the first click on a text box only give it focus, and supplies typing and
 * paste filters for int, long and double text boxes.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UIToolbars.PropertyPanels.Controllers;

namespace UIToolbars.PropertyPanels.PropertyViews;

/// <summary>
/// Base class for property view controls.
/// Manages input delay timer and common input validation.
/// </summary>
public class BasePropertyView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Stays unassigned until SetPropertyInfo runs, so members that read it check it for null
    /// first.
    /// </summary>
    protected PropertyInfo PropertyInfo = null!;
    /// <summary>
    /// Text that derived views show when the selected objects disagree; CoordListProperty puts it
    /// in each of three coordinate places.
    /// </summary>
    public const string MixedValues = "...";

    /// <summary>
    /// Debounce delay in milliseconds: 3_000 means the value is written 3 seconds after the last
    /// StartInputTimer call.
    /// </summary>
    private const int inputDelay = 3_000;
    /// <summary>
    /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so InputTimer_Elapsed has to
    /// move itself onto the control's dispatcher.
    /// </summary>
    private readonly Timer inputTimer;
    /// <summary>
    /// Latest value waiting to be written; a null value is never written.
    /// </summary>
    private object? timerInputValue;

    public string? Label { get; private set; }
    public string? AutomationID { get; private set; }

    /// <summary>
    /// StartInputTimer sets this once the user edits; CalcCriteriaProperty then shows the typed
    /// value even while the property still reports mixed values.
    /// </summary>
    protected bool MixedValuesEdited;

    private string? units;
    public string? Units
    {
        get => units;
        // Raises PropertyChanged so a bound unit label refreshes after SetPropertyInfo assigns it.
        set { units = value;
            RaisePropertyChanged(); }
    }

    /// <summary>
    /// "N2" gives two decimals with group separators, e.g. 1234.5 becomes "1,234.50" under an
    /// English culture.
    /// </summary>
    protected string DoubleFormatString = "N2";
    public bool Visible { get; set; } = true;

    public BasePropertyView( )
    {
        inputTimer = new Timer { Interval = inputDelay };
        inputTimer.Elapsed += InputTimer_Elapsed;

        // Both handlers receive routed events from child text boxes: GotKeyboardFocus bubbles up
        // to this control, and PreviewMouseLeftButtonDown tunnels down and reaches it before the
        // child does.
        AddHandler( GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler( OnGotKeyboardFocus ) );
        AddHandler( PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler( OnPreviewMouseLeftButtonDown ) );
    }

    private void OnGotKeyboardFocus( object sender, KeyboardFocusChangedEventArgs e )
    {
        if ( e.OriginalSource is TextBox textbox )
        {
            // With all text selected, the first keystroke replaces the old value.
            textbox.SelectAll( );
        }
    }

    private void OnPreviewMouseLeftButtonDown( object sender, MouseButtonEventArgs e )
    {
        // Walks up from the clicked element to the enclosing TextBox. Marking the click handled on
        // an unfocused box stops it from placing the caret and clearing the select-all from
        // OnGotKeyboardFocus; a box that already has focus gets the click as usual.
        DependencyObject? control = e.OriginalSource as DependencyObject;
        while ( control != null )
        {
            if ( control is TextBox textbox )
            {
                if ( !textbox.IsKeyboardFocusWithin )
                {// If it doesn't have focus, set it
                    e.Handled = true;
                    textbox.Focus( );
                }
                break;
            }
            // Visuals are walked through the visual tree. Content elements such as text runs are
            // not Visuals, so their logical Parent is used, and any other element ends the search.
            if ( control is System.Windows.Media.Visual || control is System.Windows.Media.Media3D.Visual3D )
            {
                control = System.Windows.Media.VisualTreeHelper.GetParent( control );
            }
            else if ( control is FrameworkContentElement contentElement )
            {
                control = contentElement.Parent;
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Does nothing when no value is pending. Detaching Elapsed before the direct call keeps a tick
    /// from the timer thread from entering the handler at the same time.
    /// </summary>
    public void EndTimer( )
    {
        if ( inputTimer.Enabled )
        {// Timer was running, force the value
            inputTimer.Elapsed -= InputTimer_Elapsed;
            InputTimer_Elapsed( null, null );
        }
    }
    /// <summary>
    /// Overrides call this first and then read OriginalValue. A null argument sets PropertyInfo to
    /// null and leaves Label, AutomationID and Units as they were.
    /// </summary>
    public virtual void SetPropertyInfo( PropertyInfo PropertyInfo )
    {
        this.PropertyInfo = PropertyInfo;

        if ( PropertyInfo != null )
        {
            Label = PropertyInfo.Name;
            // For example, a property named Width gets "PropertyView.Width".
            AutomationID = "PropertyView." + PropertyInfo.Name;
            Units = PropertyInfo.UnitLabel;
        }
    }

    private void InputTimer_Elapsed( object? sender, ElapsedEventArgs? e )
    {
        // Off the UI thread, the method queues itself on the dispatcher and returns; the queued
        // call runs the checks below.
        if ( !Dispatcher.CheckAccess( ) )
        {
            Dispatcher.BeginInvoke( new System.Action( ( ) => InputTimer_Elapsed( sender, e ) ) );
            return;
        }
        // Handles a tick that was queued after EndTimer or an earlier tick had already stopped the
        // timer and written the value.
        if ( !inputTimer.Enabled )
        {// Already written by EndTimer or an earlier tick
            return;
        }
        // Stopping before the write makes any later queued tick return at the Enabled check.
        inputTimer.Stop( );
        if ( timerInputValue != null )
        {
            PropertyInfo?.UpdateValue( timerInputValue );
        }
    }
    /// <summary>
    /// Stop followed by Start restarts the full delay, so a burst of edits writes only its last
    /// value.
    /// </summary>
    protected void StartInputTimer( object? value )
    {
        MixedValuesEdited = true;
        timerInputValue = value;
        inputTimer.Stop( );
        inputTimer.Start( );
    }
    public bool IsEditable => PropertyInfo != null && !PropertyInfo.ReadOnly;

    /// <summary>
    /// e.Text holds only the newly typed characters, not the box's whole text. Setting Handled
    /// rejects them, so "-" and "7" pass and "a" is rejected.
    /// </summary>
    protected void IntValidationTextBox( object? sender, TextCompositionEventArgs e )
    {// Decimal string with optional leading minus sign
        e.Handled = !Regex.IsMatch( e.Text, @"^-?\d*$" );
    }
    protected void DoubleValidationTextBox( object? sender, TextCompositionEventArgs e )
    {// Decimal string with optional leading minus sign
        // The pattern accepts input such as "1.5", "." or "-", and rejects "e" or ",".
        e.Handled = !Regex.IsMatch( e.Text, @"^-?\d*\.?\d*$" );
    }
    /// <summary>
    /// Cancels the paste unless the clipboard holds a string that int.TryParse accepts. "12"
    /// pastes, "1.5" is cancelled, and data that is not text is always cancelled.
    /// </summary>
    protected void IntTextBoxPasting( object? sender, DataObjectPastingEventArgs e )
    {
        if ( e.DataObject.GetDataPresent( typeof( string ) ) )
        {
            if ( !int.TryParse( (string)e.DataObject.GetData( typeof( string ) ), out _ ) )
            {
                e.CancelCommand( );
            }
        }
        else
        {
            e.CancelCommand( );
        }
    }
    /// <summary>
    /// Typed characters follow the int rules; digits and a minus sign are all a long needs.
    /// </summary>
    protected void LongValidationTextBox( object? sender, TextCompositionEventArgs e )
    { // Decimal string with optional leading minus sign
        IntValidationTextBox( sender, e );
    }
    protected void LongTextBoxPasting( object? sender, DataObjectPastingEventArgs e )
    {
        // Pasted text must parse as an int, so a value outside the int range, such as 3000000000,
        // is cancelled.
        IntTextBoxPasting( sender, e );
    }
    protected void DoubleTextBoxPasting( object? sender, DataObjectPastingEventArgs e )
    {
        // double.TryParse uses the current culture here, so the decimal and group separators
        // follow the user's settings.
        if ( e.DataObject.GetDataPresent( typeof( string ) ) )
        {
            if ( !double.TryParse( (string)e.DataObject.GetData( typeof( string ) ), out _ ) )
            {
                e.CancelCommand( );
            }
        }
        else
        {
            e.CancelCommand( );
        }
    }
    /// <summary>
    /// CallerMemberName fills in the caller's name, so the Units setter raises "Units".
    /// </summary>
    protected void RaisePropertyChanged( [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "" )
    {
        OnPropertyChanged( new PropertyChangedEventArgs( propertyName ) );
    }

    protected virtual void OnPropertyChanged( PropertyChangedEventArgs args )
    {
        PropertyChanged?.Invoke( this, args );
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
