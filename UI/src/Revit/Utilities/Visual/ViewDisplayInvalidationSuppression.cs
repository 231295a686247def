/*
 * Callers open a scope with Begin around a layout change and call Complete on success. While a
 * scope is open on the current thread, TryDefer queues invalidations instead of letting the caller
 * run them. Nested scopes hand unfinished work outward.
 */
namespace Revit.Utilities.Visual;

/// <summary>
/// Coalesces same-thread invalidations scoped to one layout mutation. Completing
/// the scope drops them; an incomplete scope replays the deferred invalidations.
/// </summary>
public static class ViewDisplayInvalidationSuppression
{
    /// <summary>
    /// Each thread has its own open scope, so deferring on one thread never touches another
    /// thread's scope.
    /// </summary>
    [ThreadStatic]
    private static Scope current;

    internal static bool IsSuppressed => current != null;

    internal static Scope Begin() => new(current);

    public static bool TryDefer(Action invalidation)
    {
        if (current == null)
            return false;
        current.Defer(invalidation ?? throw new ArgumentNullException(nameof(invalidation)));
        return true;
    }

    internal sealed class Scope : IDisposable
    {
        private readonly Scope previous;
        private readonly List<Action> deferredInvalidations = new();
        private bool completed;
        private bool _disposed;

        internal Scope(Scope previous)
        {
            this.previous = previous;
            current = this;
        }

        public void Complete() => completed = true;

        internal void Defer(Action invalidation) => deferredInvalidations.Add(invalidation);

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // The previous scope is restored first. Replayed invalidations then either join the
            // outer scope's queue or, at the outermost level, run with no scope open, so TryDefer
            // inside them returns false.
            current = previous;
            if (completed)
                return;
            if (previous != null)
            {
                foreach (Action invalidation in deferredInvalidations)
                    previous.Defer(invalidation);
            }
            else
            {
                foreach (Action invalidation in deferredInvalidations)
                    invalidation();
            }
        }
    }
}
