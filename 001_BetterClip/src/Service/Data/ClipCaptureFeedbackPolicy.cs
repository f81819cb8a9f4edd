/*
 * Turns capture settings into feedback: an empty action id becomes null. A requested copy message
 * is dropped only when the mode suppresses it and an action id is set.
 */
namespace BetterClip.Service.Data {
    public readonly struct ClipCaptureFeedbackDecision {
        internal ClipCaptureFeedbackDecision(string actionId, bool showCopyMessage) {
            ActionId = actionId;
            ShowCopyMessage = showCopyMessage;
        }

        public string ActionId { get; }
        public bool ShowCopyMessage { get; }
    }

    public static class ClipCaptureFeedbackPolicy {
        public static ClipCaptureFeedbackDecision Decide(string changedActionId, bool showCopyMessage,
                ClipCaptureFeedbackMode mode) {
            var id = string.IsNullOrEmpty(changedActionId) ? null : changedActionId;
            // For example, showCopyMessage true with an action id "x" under the suppressing mode
            // gives false; with an empty id it gives true.
            var copyMessage = showCopyMessage &&
                (mode != ClipCaptureFeedbackMode.SuppressCopyMessageWhenActionConfigured || id == null);
            return new ClipCaptureFeedbackDecision(id, copyMessage);
        }
    }
}
