/*
 * Immutable record of one action run as built by QuickerActionSnapshotFactory: ids, title, target
 * window handle, trigger channel and run flags, with no logic of its own.
 */
namespace Quicker.PluginSdk.Host
{
    public sealed class QuickerActionSnapshot
    {
        public QuickerActionSnapshot(
            string actionId,
            string actionTitle,
            string instanceId,
            long targetWindowHandle,
            QuickerTriggerChannel triggerChannel,
            bool isAutomaticRun,
            bool isRootContext)
        {
            ActionId = actionId;
            ActionTitle = actionTitle;
            InstanceId = instanceId;
            TargetWindowHandle = targetWindowHandle;
            TriggerChannel = triggerChannel;
            IsAutomaticRun = isAutomaticRun;
            IsRootContext = isRootContext;
        }

        public string ActionId { get; }

        public string ActionTitle { get; }

        /// <summary>
        /// Null when the context's Id is zero or could not be read.
        /// </summary>
        public string InstanceId { get; }

        /// <summary>
        /// Zero when neither the target info nor the active window yielded a handle.
        /// </summary>
        public long TargetWindowHandle { get; }

        public QuickerTriggerChannel TriggerChannel { get; }

        public bool IsAutomaticRun { get; }

        public bool IsRootContext { get; }
    }
}
