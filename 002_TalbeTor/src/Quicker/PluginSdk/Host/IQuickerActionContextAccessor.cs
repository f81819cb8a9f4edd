/*
 * Declares access to the current action context: set it, test for it, read it or its snapshot, or
 * require it for a named operation.
 */
using Quicker.Public.Interfaces;

namespace Quicker.PluginSdk.Host
{
    public interface IQuickerActionContextAccessor
    {
        bool HasContext { get; }
        IActionContext Current { get; }
        QuickerActionSnapshot CurrentSnapshot { get; }

        void Set(IActionContext context);
        bool TryGet(out IActionContext context);
        IActionContext Require(string operation = null);
    }
}
