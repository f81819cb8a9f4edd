/*
 * Reads and writes action variables through the current context of the shared accessor. Get and
 * Set throw InvalidOperationException when there is no context, while TryGet reports its absence
 * instead.
 */
namespace Quicker.PluginSdk.Host
{
    public sealed class QuickerVarStore : IQuickerVarStore
    {
        private readonly IQuickerActionContextAccessor _context;

        public QuickerVarStore(IQuickerActionContextAccessor context)
        {
            _context = context;
        }

        public static QuickerVarStore Instance { get; } = new QuickerVarStore(QuickerActionContextAccessor.Instance);

        public bool IsAvailable => _context.HasContext;

        public object Get(string name)
        {
            return _context.Require("Vars.Get").GetVarValue(name);
        }

        public void Set(string name, object value)
        {
            _context.Require("Vars.Set").SetVarValue(name, value);
        }

        /// <summary>
        /// Returns true whenever a context exists, even if the variable value is null, so false
        /// means only that no context is set.
        /// </summary>
        public bool TryGet(string name, out object value)
        {
            if (!_context.TryGet(out var ctx))
            {
                value = null;
                return false;
            }

            value = ctx.GetVarValue(name);
            return true;
        }
    }
}
