/*
 * Host notifications: Show takes a NotifyLevel, and each of the four levels also has a method of
 * its own.
 */
namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// Notifications shown by the host.
    /// </summary>
    public interface IQuickerNotifyService
    {
        bool IsAvailable { get; }

        void Show(NotifyLevel level, string message);

        void Success(string message);

        void Warning(string message);

        void Error(string message);

        void Information(string message);
    }
}
