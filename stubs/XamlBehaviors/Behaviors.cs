// Stand-in for Microsoft.Xaml.Behaviors.Wpf: Behavior, Behavior<T>, BehaviorCollection and the
// Interaction.Behaviors attached collection. A behavior added to an element's collection is attached to it
// (AssociatedObject set, OnAttached called) and detached when removed.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: System.Windows.Markup.XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors;

public abstract class Behavior : DependencyObject
{
    private readonly Type associatedType;

    protected Behavior(Type associatedType) { this.associatedType = associatedType; }

    protected DependencyObject AssociatedObject { get; private set; }

    public void Attach(DependencyObject dependencyObject)
    {
        if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
        if (AssociatedObject != null) throw new InvalidOperationException("The behavior is already attached to another element.");
        if (dependencyObject != null && !associatedType.IsInstanceOfType(dependencyObject))
            throw new InvalidOperationException($"{GetType().Name} can only be attached to {associatedType.Name}.");
        AssociatedObject = dependencyObject;
        OnAttached();
    }

    public void Detach()
    {
        if (AssociatedObject == null) return;
        OnDetaching();
        AssociatedObject = null;
    }

    protected virtual void OnAttached() { }
    protected virtual void OnDetaching() { }
}

public abstract class Behavior<T> : Behavior where T : DependencyObject
{
    protected Behavior() : base(typeof(T)) { }

    protected new T AssociatedObject => (T)base.AssociatedObject;
}

public sealed class BehaviorCollection : ObservableCollection<Behavior>
{
    internal BehaviorCollection(DependencyObject owner) { Owner = owner; }

    internal DependencyObject Owner { get; }

    /// <summary>
    /// This stub does not refuse a behavior that is already in the collection. Attach returns early
    /// for the same owner, so the item is simply stored twice, whereas the library throws
    /// InvalidOperationException for a duplicate item.
    /// </summary>
    protected override void InsertItem(int index, Behavior item)
    {
        base.InsertItem(index, item);
        item.Attach(Owner);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Detach();
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (var b in this) b.Detach();
        base.ClearItems();
    }
}

public static class Interaction
{
    private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
        "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new PropertyMetadata(null));

    public static BehaviorCollection GetBehaviors(DependencyObject obj)
    {
        var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
        if (behaviors == null)
        {
            behaviors = new BehaviorCollection(obj);
            obj.SetValue(BehaviorsProperty, behaviors);
        }
        return behaviors;
    }
}
