/*
 * Holds the current action context in a process-wide singleton that the variable store and the
 * subprogram runner read. Set replaces the context and rebuilds the snapshot at once, so
 * CurrentSnapshot always matches the context last passed in. TryGet is the soft way to read the
 * context and Require is the hard way.
 */
using System;
using Quicker.Public.Interfaces;

namespace Quicker.PluginSdk.Host
{
    public sealed class QuickerActionContextAccessor : IQuickerActionContextAccessor
    {
        public static QuickerActionContextAccessor Instance { get; } = new QuickerActionContextAccessor();

        public IActionContext Current { get; private set; }

        public QuickerActionSnapshot CurrentSnapshot { get; private set; }

        public bool HasContext => Current != null;

        public void Set(IActionContext context)
        {
            Current = context;
            // Passing null clears both values. Otherwise the snapshot is built eagerly here, and
            // the factory can still return null for it.
            CurrentSnapshot = context == null ? null : QuickerActionSnapshotFactory.TryCreate(context);
        }

        public bool TryGet(out IActionContext context)
        {
            if (Current == null)
            {
                context = null;
                return false;
            }

            context = Current;
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException when no context is set; the optional operation name
        /// only changes the message text.
        /// </summary>
        public IActionContext Require(string operation = null)
        {
            if (Current == null)
            {
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(operation)
                        ? "IActionContext is required. Call QuickerHost.Context.Set(context) from a Quicker action entry."
                        : $"Operation '{operation}' requires IActionContext. Start from a Quicker action, or call QuickerHost.Context.Set(context).");
            }

            return Current;
        }
    }
}
