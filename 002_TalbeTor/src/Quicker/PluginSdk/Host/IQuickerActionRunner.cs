using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Finds, lists, runs and edits the host's actions by id, name or source.
    /// </summary>
    public interface IQuickerActionRunner
    {
        bool IsAvailable { get; }

        ActionBrief? Find(string idOrNameOrSource);

        IReadOnlyList<ActionBrief> List();

        Task RunAsync(string idOrNameOrSource, string? inputParam = null, bool wait = false, bool record = true,
            CancellationToken cancellationToken = default);

        void Edit(string idOrNameOrSource);
    }
}
