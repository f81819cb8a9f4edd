using System;
using System.Threading;

namespace BetterClip.Shared.Model.Favorite;

/// <summary>
/// Process-wide lease that serializes mutations of the favorite item graph.
/// Disposing a lease releases the gate once.
/// </summary>
public static class FavorItemGraphMutationGate
{
    private static readonly object Gate = new();

    /// <summary>
    /// Blocks until the gate is free. The gate is reentrant for the same thread because it uses
    /// Monitor.
    /// </summary>
    public static IDisposable Enter()
    {
        Monitor.Enter(Gate);
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private object? _heldGate = Gate;

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so the gate is never exited twice.
            var gate = Interlocked.Exchange(ref _heldGate, null);
            if (gate != null)
                Monitor.Exit(gate);
        }
    }
}
