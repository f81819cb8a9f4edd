using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Runs a sub-program of the host and returns its output variables.
    /// </summary>
    public interface IQuickerSubprogramRunner
    {
        bool IsAvailable { get; }

        Task<IReadOnlyDictionary<string, object>> RunAsync(string nameOrId, object input = null, CancellationToken cancellationToken = default);
    }
}
