namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Variables of the current action.
    /// </summary>
    public interface IQuickerVarStore
    {
        bool IsAvailable { get; }

        object Get(string name);

        void Set(string name, object value);

        bool TryGet(string name, out object value);
    }
}
