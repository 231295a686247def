/*
 * Keeps a per-thread chain of nested scopes, linked through each scope's previous field, so
 * display invalidations raised while a scope is open are queued instead of run at once. Begin
 * pushes a scope, TryDefer queues into the innermost one, and Dispose pops it.
 */
using System;
using System.Collections.Generic;

namespace Revit.Utilities.Visual;

/// <summary>Batches internal display invalidations inside a command-owned UI scope.</summary>
public static class ViewDisplayInvalidationSuppression
{
    /// <summary>
    /// Each thread has its own innermost scope, so a scope never collects invalidations raised on
    /// another thread.
    /// </summary>
    [ThreadStatic]
    private static Scope? current;

    internal static bool IsSuppressed => current != null;

    internal static Scope Begin() => new(current);

    /// <summary>Defers a display-only invalidation to the current scope.</summary>
    public static bool TryDefer(Action invalidation)
    {
        if (current == null)
        {
            return false;
        }

        current.Defer(invalidation ?? throw new ArgumentNullException(nameof(invalidation)));
        return true;
    }

    internal sealed class Scope : IDisposable
    {
        private readonly List<Action> deferredInvalidations = new();
        private readonly Scope? previous;
        private bool completed;
        private bool _disposed;

        internal Scope(Scope? previous)
        {
            this.previous = previous;
            current = this;
        }

        public void Complete() => completed = true;

        internal void Defer(Action invalidation) => deferredInvalidations.Add(invalidation);

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The outer scope is restored before any queued work runs, so at the outermost level
            // TryDefer returns false while those invalidations run.
            current = previous;

            // A completed scope drops its queue. Otherwise the queue moves to the enclosing scope,
            // or runs in order when the outermost scope closes.
            if (completed)
            {
                return;
            }

            if (previous != null)
            {
                foreach (Action invalidation in deferredInvalidations)
                {
                    previous.Defer(invalidation);
                }
            }
            else
            {
                foreach (Action invalidation in deferredInvalidations)
                {
                    invalidation();
                }
            }
        }
    }
}
