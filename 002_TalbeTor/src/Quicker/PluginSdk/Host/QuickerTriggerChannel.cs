namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// How the user started the action.
    /// </summary>
    public enum QuickerTriggerChannel
    {
        Unknown,
        Mouse,
        Keyboard,
        Other
    }
}
