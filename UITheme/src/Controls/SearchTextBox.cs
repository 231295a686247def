/*
 * A templated search field whose Text property binds two-way by default and raises a bubbling
 * TextChanged routed event on every change. OnApplyTemplate connects the template's PART_TextBox
 * key presses and PART_CloseButton clicks to the control. Enter raises SearchSubmitted, while
 * Escape or the close button empties Text and then raises SearchCleared. IconTemplate is copied
 * onto the PART_SearchIcon XamlImage both when the property changes and when the template is
 * applied. This covers the case where the property is set before the template parts exist.
 */
using System.Windows;
using System.Windows.Controls;

namespace UITheme.Controls;

public class SearchTextBox : Control
{
    /// <summary>
    /// A Binding without an explicit Mode writes edits back to its source. The change callback
    /// fires only when the value really changes, so setting an empty Text to empty raises no
    /// TextChanged.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(SearchTextBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(SearchTextBox), new PropertyMetadata("Search..."));

    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(CornerRadius), typeof(SearchTextBox), new PropertyMetadata(new CornerRadius(13)));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(SearchTextBox), new PropertyMetadata(false));

public static readonly DependencyProperty IconTemplateProperty =
DependencyProperty.Register(nameof(IconTemplate), typeof(ControlTemplate), typeof(SearchTextBox),
new PropertyMetadata(null, OnIconTemplateChanged));

/// <summary>
/// Has no change callback or code use here; it is only exposed for the control template to display.
/// </summary>
public static readonly DependencyProperty ChipBarContentProperty =
    DependencyProperty.Register(nameof(ChipBarContent), typeof(object), typeof(SearchTextBox),
        new PropertyMetadata(null));

    /// <summary>
    /// All three events bubble, so an ancestor can handle them without a reference to this control.
    /// </summary>
    public static readonly RoutedEvent SearchSubmittedEvent =
        EventManager.RegisterRoutedEvent(nameof(SearchSubmitted), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

    public static readonly RoutedEvent SearchClearedEvent =
        EventManager.RegisterRoutedEvent(nameof(SearchCleared), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

    /// <summary>
    /// Carries plain RoutedEventArgs with no old or new text; handlers read Text to get the current
    /// value.
    /// </summary>
    public static readonly RoutedEvent TextChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(TextChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SearchTextBox));

    static SearchTextBox()
    {
        // Makes WPF look up the default style keyed by SearchTextBox instead of Control's.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchTextBox), new FrameworkPropertyMetadata(typeof(SearchTextBox)));
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

public ControlTemplate IconTemplate
{
get => (ControlTemplate)GetValue(IconTemplateProperty);
set => SetValue(IconTemplateProperty, value);
}

/// <summary>
/// Before a template is applied GetTemplateChild finds nothing, so this call has no effect and the
/// later call in OnApplyTemplate does the work.
/// </summary>
private static void OnIconTemplateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
{
if (d is SearchTextBox searchBox)
{
searchBox.ApplyIconTemplate();
}
}

private void ApplyIconTemplate()
{
// A null IconTemplate, or a part missing from the template or not a XamlImage, leaves the icon's
// current template untouched rather than clearing it.
if (GetTemplateChild("PART_SearchIcon") is XamlImage iconControl && IconTemplate != null)
{
iconControl.Template = IconTemplate;
}
}

public object? ChipBarContent
{
    get => GetValue(ChipBarContentProperty);
    set => SetValue(ChipBarContentProperty, value);
}

public event RoutedEventHandler SearchSubmitted
    {
        add => AddHandler(SearchSubmittedEvent, value);
        remove => RemoveHandler(SearchSubmittedEvent, value);
    }

    public event RoutedEventHandler SearchCleared
    {
        add => AddHandler(SearchClearedEvent, value);
        remove => RemoveHandler(SearchClearedEvent, value);
    }

    public event RoutedEventHandler TextChanged
    {
        add => AddHandler(TextChangedEvent, value);
        remove => RemoveHandler(TextChangedEvent, value);
    }

// Raises TextChanged whenever the Text property changes
private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
{
((SearchTextBox)d).RaiseEvent(new RoutedEventArgs(TextChangedEvent));
}

/// <summary>
/// Template parts that are absent or of another type are skipped, so a template may omit the text
/// box, the close button or the icon.
/// </summary>
public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        if (GetTemplateChild("PART_TextBox") is TextBox textBox)
        {
            textBox.KeyDown += OnTextBoxKeyDown;
        }

        if (GetTemplateChild("PART_CloseButton") is System.Windows.Controls.Primitives.ButtonBase closeButton)
        {
            closeButton.Click += OnCloseButtonClick;
        }

ApplyIconTemplate();
}

    private void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        // Close button clicked: clear the text and raise SearchCleared
        Text = string.Empty; 
        // Raised after Text is reset, so handlers see an empty Text. If the text was non-empty,
        // TextChanged has already fired from the setter.
        RaiseEvent(new RoutedEventArgs(SearchClearedEvent));
    }
    
    private void OnTextBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter is left unhandled so the key keeps routing after SearchSubmitted is raised.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            RaiseEvent(new RoutedEventArgs(SearchSubmittedEvent));
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            Text = string.Empty;
            RaiseEvent(new RoutedEventArgs(SearchClearedEvent));
            // Escape is marked handled so elements further along the route do not also react to
            // it.
            e.Handled = true;
        }
    }
}
