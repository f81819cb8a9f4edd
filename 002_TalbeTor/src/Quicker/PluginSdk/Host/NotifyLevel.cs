namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Information is the zero value, so an unset level shows as information.
    /// </summary>
    public enum NotifyLevel
    {
        Information,
        Success,
        Warning,
        Error
    }
}
