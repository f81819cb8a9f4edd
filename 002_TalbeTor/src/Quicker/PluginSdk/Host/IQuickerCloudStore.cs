using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Text values kept by key in the host's cloud state.
    /// </summary>
    public interface IQuickerCloudStore
    {
        bool IsAvailable { get; }

        /// <summary>Null when the key is missing.</summary>
        Task<string> TryReadTextAsync(string key, CancellationToken cancellationToken = default);

        /// <summary>Empty when the key is missing.</summary>
        Task<string> ReadTextAsync(string key, CancellationToken cancellationToken = default);

        Task SaveTextAsync(string key, string value, CancellationToken cancellationToken = default);

        Task DeleteTextAsync(string key, CancellationToken cancellationToken = default);
    }
}
