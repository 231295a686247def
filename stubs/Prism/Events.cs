// Stand-in for Prism's event aggregator (Prism.Events): IEventAggregator, PubSubEvent, PubSubEvent<T>,
// ThreadOption, SubscriptionToken. Subscribers are held weakly unless keepSubscriberReferenceAlive is set.
using System.Reflection;

namespace Prism.Events;

public enum ThreadOption
{
    PublisherThread,
    UIThread,
    BackgroundThread
}

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> events = new();
    // The context of the thread that made the aggregator is taken to be the UI thread.
    private readonly SynchronizationContext syncContext = SynchronizationContext.Current;

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
        lock (events)
        {
            if (!events.TryGetValue(typeof(TEventType), out var existing))
            {
                existing = new TEventType { SynchronizationContext = syncContext };
                events[typeof(TEventType)] = existing;
            }
            return (TEventType)existing;
        }
    }
}

/// <summary>
/// Prism's token is also IDisposable: it takes an unsubscribe action and removes its subscription
/// when disposed. This one only identifies a subscription by its Guid.
/// </summary>
public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
{
    private readonly Guid token = Guid.NewGuid();
    public bool Equals(SubscriptionToken other) => other != null && token == other.token;
    public override bool Equals(object obj) => Equals(obj as SubscriptionToken);
    public override int GetHashCode() => token.GetHashCode();
}

/// <summary>A delegate held strongly or by a weak reference to its target.</summary>
internal sealed class DelegateReference
{
    private readonly Delegate strong;
    private readonly WeakReference weakTarget;
    private readonly MethodInfo method;
    private readonly Type delegateType;

    public DelegateReference(Delegate target, bool keepAlive)
    {
        if (keepAlive || target.Target == null)
            strong = target;
        else
        {
            weakTarget = new WeakReference(target.Target);
            method = target.GetMethodInfo();
            delegateType = target.GetType();
        }
    }

    public Delegate Target
    {
        get
        {
            if (strong != null) return strong;
            var t = weakTarget.Target;
            return t == null ? null : method.CreateDelegate(delegateType, t);
        }
    }

    public bool Matches(Delegate d)
    {
        if (strong != null) return strong.Equals(d);
        return ReferenceEquals(weakTarget.Target, d.Target) && method.Equals(d.GetMethodInfo());
    }
}

internal sealed class Subscription
{
    public SubscriptionToken Token { get; } = new();
    public DelegateReference Action { get; init; }
    public DelegateReference Filter { get; init; }
    public ThreadOption ThreadOption { get; init; }
}

public abstract class EventBase
{
    private readonly List<Subscription> subscriptions = new();

    public SynchronizationContext SynchronizationContext { get; set; }

    internal SubscriptionToken InternalSubscribe(Subscription s)
    {
        lock (subscriptions) subscriptions.Add(s);
        return s.Token;
    }

    public virtual void Unsubscribe(SubscriptionToken token)
    {
        lock (subscriptions) subscriptions.RemoveAll(s => s.Token.Equals(token));
    }

    public virtual bool Contains(SubscriptionToken token)
    {
        lock (subscriptions) return subscriptions.Any(s => s.Token.Equals(token));
    }

    /// <summary>
    /// Every subscription matching the delegate is removed. Prism's Unsubscribe(Action) removes
    /// only the first match.
    /// </summary>
    internal void RemoveWhere(Delegate action)
    {
        lock (subscriptions) subscriptions.RemoveAll(s => s.Action.Matches(action));
    }

    internal bool ContainsAction(Delegate action)
    {
        lock (subscriptions) return subscriptions.Any(s => s.Action.Matches(action));
    }

    /// <summary>Calls every live subscriber whose filter passes, newest first as Prism does, on the thread it asked for; dead weak ones are dropped.</summary>
    protected void InternalPublish(object[] args)
    {
        List<(Delegate action, Delegate filter, ThreadOption option)> live = new();
        lock (subscriptions)
        {
            foreach (var s in Enumerable.Reverse(subscriptions).ToList())
            {
                var action = s.Action.Target;
                var filter = s.Filter?.Target;
                if (action == null || (s.Filter != null && filter == null))
                {
                    subscriptions.Remove(s);
                    continue;
                }
                live.Add((action, filter, s.ThreadOption));
            }
        }

        foreach (var (action, filter, option) in live)
        {
            if (filter != null && !(bool)filter.DynamicInvoke(args)) continue;
            switch (option)
            {
                // In this stub, UIThread runs the action inline when the caller is already on the
                // aggregator's context or when there is no context. Prism's
                // DispatcherEventSubscription always posts to the context, and subscribing with
                // UIThread throws InvalidOperationException when the aggregator has no context.
                case ThreadOption.UIThread when SynchronizationContext != null && SynchronizationContext.Current != SynchronizationContext:
                    SynchronizationContext.Post(_ => action.DynamicInvoke(args), null);
                    break;
                case ThreadOption.BackgroundThread:
                    Task.Run(() => action.DynamicInvoke(args));
                    break;
                default:
                    try { action.DynamicInvoke(args); }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    break;
            }
        }
    }
}

public class PubSubEvent : EventBase
{
    public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread, false);
    public SubscriptionToken Subscribe(Action action, ThreadOption threadOption) => Subscribe(action, threadOption, false);
    public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive) => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

    public virtual SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
        => InternalSubscribe(new Subscription { Action = new DelegateReference(action, keepSubscriberReferenceAlive), ThreadOption = threadOption });

    public virtual void Publish() => InternalPublish(Array.Empty<object>());
    public virtual void Unsubscribe(Action subscriber) => RemoveWhere(subscriber);
    public virtual bool Contains(Action subscriber) => ContainsAction(subscriber);
}

public class PubSubEvent<TPayload> : EventBase
{
    public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread, false, null);
    public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => Subscribe(action, threadOption, false, null);
    public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive) => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);
    public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive) => Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);
    public SubscriptionToken Subscribe(Action<TPayload> action, Predicate<TPayload> filter) => Subscribe(action, ThreadOption.PublisherThread, false, filter);

    public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
        => InternalSubscribe(new Subscription
        {
            Action = new DelegateReference(action, keepSubscriberReferenceAlive),
            Filter = filter == null ? null : new DelegateReference(filter, keepSubscriberReferenceAlive),
            ThreadOption = threadOption
        });

    public virtual void Publish(TPayload payload) => InternalPublish(new object[] { payload });
    public virtual void Unsubscribe(Action<TPayload> subscriber) => RemoveWhere(subscriber);
    public virtual bool Contains(Action<TPayload> subscriber) => ContainsAction(subscriber);
}
