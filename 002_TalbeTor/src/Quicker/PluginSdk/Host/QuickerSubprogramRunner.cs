/*
 * Runs a named subprogram through the current action context of the shared accessor and returns
 * its output variables as a read-only dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    public sealed class QuickerSubprogramRunner : IQuickerSubprogramRunner
    {
        private readonly IQuickerActionContextAccessor _context;

        public QuickerSubprogramRunner(IQuickerActionContextAccessor context)
        {
            _context = context;
        }

        public static QuickerSubprogramRunner Instance { get; } = new QuickerSubprogramRunner(QuickerActionContextAccessor.Instance);

        public bool IsAvailable => _context.HasContext;

        /// <summary>
        /// A blank name throws ArgumentException before the context is checked, and a missing
        /// context throws from Require. The token is checked once before the call and is not passed
        /// on, so cancelling after the start has no effect here.
        /// </summary>
        public async Task<IReadOnlyDictionary<string, object>> RunAsync(string nameOrId, object input = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(nameOrId))
            {
                throw new ArgumentException("Subprogram name/id is required.", nameof(nameOrId));
            }

            var ctx = _context.Require("Subprograms.RunAsync");
            cancellationToken.ThrowIfCancellationRequested();

            // The cast expects RunSpAsync to return Task<IDictionary<string, object>>; any other
            // task type raises InvalidCastException.
            var result = await ((Task<IDictionary<string, object>>)ctx.RunSpAsync(nameOrId, input)).ConfigureAwait(false);
            // A result that already implements IReadOnlyDictionary, such as Dictionary<string,
            // object>, is returned as is. Other implementations are copied, and null stays null.
            return result as IReadOnlyDictionary<string, object>
                   ?? (result == null ? null : new Dictionary<string, object>(result));
        }
    }
}
