using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace UITheme.Behaviors;

/// <summary>
/// Attached behavior that keeps an element's IsPopupOpen attached property
/// in two-way sync with the IsOpen property of an associated popup.
/// </summary>
public static class PopupButtonBehavior
{
    /// <summary>
    /// Binds the element's IsPopupOpen attached property to the associated object's IsOpen property.
    /// Use: local:PopupButtonBehavior.AssociatedPopup="{Binding ElementName=ActionPopup}"
    /// </summary>
    public static readonly DependencyProperty AssociatedPopupProperty =
        DependencyProperty.RegisterAttached("AssociatedPopup", typeof(object), typeof(PopupButtonBehavior),
            new PropertyMetadata(null, OnAssociatedPopupChanged));

    /// <summary>
    /// Target for the popup's IsOpen. Templates can bind a toggle's IsChecked to it. It stays false
    /// until a binding is attached.
    /// </summary>
    public static readonly DependencyProperty IsPopupOpenProperty =
        DependencyProperty.RegisterAttached("IsPopupOpen", typeof(bool), typeof(PopupButtonBehavior),
            new PropertyMetadata(false));

    public static void SetAssociatedPopup(DependencyObject element, object value) =>
        element.SetValue(AssociatedPopupProperty, value);

    public static object? GetAssociatedPopup(DependencyObject element) =>
        element.GetValue(AssociatedPopupProperty);

    public static void SetIsPopupOpen(DependencyObject element, bool value) =>
        element.SetValue(IsPopupOpenProperty, value);

    public static bool GetIsPopupOpen(DependencyObject element) =>
        (bool)element.GetValue(IsPopupOpenProperty);

    /// <summary>
    /// The old binding is cleared before the new one is set. Setting null only clears it.
    /// </summary>
    private static void OnAssociatedPopupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue != null)
            DetachFromPopup(d, e.OldValue);
        if (e.NewValue != null)
            AttachToPopup(d, e.NewValue);
    }

    /// <summary>
    /// Sets up a two-way binding between the element's IsPopupOpen
    /// and the popup's IsOpen property.
    /// </summary>
    private static void AttachToPopup(DependencyObject button, object popupObj)
    {
        // Works with any object that exposes a public IsOpen property
        if (popupObj.GetType().GetProperty("IsOpen") != null)
        {
            // TwoWay means setting IsPopupOpen opens or closes the popup, and the popup closing
            // itself resets the flag. Objects without a public IsOpen get no binding, and
            // IsPopupOpen keeps its value.
            var binding = new Binding("IsOpen")
            {
                Source = popupObj,
                Mode = BindingMode.TwoWay
            };
            BindingOperations.SetBinding(button, IsPopupOpenProperty, binding);
        }
    }

    private static void DetachFromPopup(DependencyObject button, object popup)
    {
        // The popup argument is unused. Clearing the binding returns IsPopupOpen to false.
        BindingOperations.ClearBinding(button, IsPopupOpenProperty);
    }
}
