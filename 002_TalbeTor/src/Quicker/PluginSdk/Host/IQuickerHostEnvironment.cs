namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Tells whether the add-on runs inside the host process.
    /// </summary>
    public interface IQuickerHostEnvironment
    {
        bool IsHosted { get; }
    }
}
