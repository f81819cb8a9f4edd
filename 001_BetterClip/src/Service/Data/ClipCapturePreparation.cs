/*
 * Runs the steps that turn a clipboard change into a new row. The foreground process is read and
 * checked against a skip rule, and then the clipboard content is read. The process name is then
 * normalized and announced, and the content is post-processed and turned into an item. A
 * configured action may be scheduled before or after that processing. The host supplies every
 * step, so this type only fixes their order and decides which status ends the run.
 */
namespace BetterClip.Service.Data
{
    public readonly struct ClipCapturePreparationResult<TRow> where TRow : class
    {
        internal ClipCapturePreparationResult(
            ClipCapturePreparationStatus status,
            string rawForegroundProcess,
            TRow item)
        {
            Status = status;
            RawForegroundProcess = rawForegroundProcess;
            Item = item;
        }

        public ClipCapturePreparationStatus Status { get; }
        public string RawForegroundProcess { get; }
        public TRow Item { get; }
    }

    public static class ClipCapturePreparation
    {
        public static ClipCapturePreparationResult<TRow> Run<TContent, TRow>(
            IClipCapturePreparationHost<TContent, TRow> host,
            ClipCaptureActionTiming actionTiming)
            where TContent : class
            where TRow : class
        {
            string rawProcess = host.GetForegroundProcessName();
            if (host.ShouldSkipCapture(rawProcess))
                return new ClipCapturePreparationResult<TRow>(
                    ClipCapturePreparationStatus.SkippedByBlacklist,
                    rawProcess,
                    null);

            (bool hasContent, TContent stableContent) = host.ReadClipboardItem();
            // Content that is absent or null ends the run as NoItem, before any action is
            // scheduled or the process name is normalized.
            if (!hasContent || stableContent == null)
                return new ClipCapturePreparationResult<TRow>(
                    ClipCapturePreparationStatus.NoItem,
                    rawProcess,
                    null);

            // With BeforeSourceProcessing the action gets a summary of the unprocessed clipboard
            // content; with AfterItemCreated it gets the post-processed content.
            if (actionTiming == ClipCaptureActionTiming.BeforeSourceProcessing)
                ScheduleConfiguredAction(host, stableContent);

            // The raw name is kept for the result, while the normalized name feeds the host
            // notification, post-processing and item creation.
            string normalizedProcess = host.NormalizeSourceProcessName(rawProcess);
            host.OnSourceProcessReady(normalizedProcess);
            TContent processed = host.PostProcessContent(stableContent, normalizedProcess);
            TRow item = host.CreateItem(processed, normalizedProcess);

            // A timing other than these two schedules nothing.
            if (actionTiming == ClipCaptureActionTiming.AfterItemCreated)
                ScheduleConfiguredAction(host, processed);

            return new ClipCapturePreparationResult<TRow>(
                ClipCapturePreparationStatus.Captured,
                rawProcess,
                item);
        }

        private static void ScheduleConfiguredAction<TContent, TRow>(
            IClipCapturePreparationHost<TContent, TRow> host,
            TContent content)
            where TContent : class
            where TRow : class
        {
            string actionId = host.GetFeedbackDecision().ActionId;
            // A null action id means no action is configured, and the content summary is then
            // never requested.
            if (actionId != null)
                host.ScheduleChangedAction(actionId, host.GetSummary(content));
        }
    }
}
