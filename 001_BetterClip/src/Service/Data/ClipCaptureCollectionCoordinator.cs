/*
 * Declares the enums and host interfaces through which clipboard capture, duplicate merging,
 * feedback and retention cleanup reach host-owned code; only contracts are declared, no logic.
 * Every enum gives explicit integer values, so a member's number stays fixed if members are
 * reordered. The host interfaces are generic over the row type and, for preparation, the content
 * type, so one contract serves whatever row class a host stores.
 */
using System;
using System.Collections.Generic;

namespace BetterClip.Service.Data
{
    /// <summary>When the changed action runs relative to capture.</summary>
    public enum ClipCaptureActionTiming
    {
        AfterItemCreated = 0,
        BeforeSourceProcessing = 1
    }

    /// <summary>Legacy duplicate-copy comparison compatibility.</summary>
    public enum ClipCaptureComparisonMode
    {
        Main = 0,
        LegacyCompatible = 1
    }

    /// <summary>Backend-neutral feedback split between copy message and actions.</summary>
    public enum ClipCaptureFeedbackMode
    {
        Independent = 0,
        SuppressCopyMessageWhenActionConfigured = 1
    }

    /// <summary>Host role selects backend timing compatibility only.</summary>
    public enum ClipCaptureHostRole
    {
        Main = 0,
        Legacy = 1
    }

    /// <summary>Main host intent state.</summary>
    public enum ClipCaptureMainIntentState
    {
        Free = 0,
        Held = 1,
        Unknown = 2
    }

    /// <summary>Capture preparation outcome before changed action and Add.</summary>
    public enum ClipCapturePreparationStatus
    {
        Captured = 0,
        SkippedByBlacklist = 1,
        NoItem = 2
    }

    public enum ClipFilterTabHost
    {
        Main = 0,
        Legacy = 1
    }

    public interface IClipAutoSaveObservation
    {
        void StopAutoSaveObservation();
    }

    /// <summary>Neutral backend settings.</summary>
    public interface IClipBackendSettings
    {
        string BlackList { get; }
        int MaxItemSize { get; }
        bool AllowDuplicateCopy { get; }
        string ClipChangedActionId { get; }
        bool ShowCopyMessage { get; }
    }

    /// <summary>Host-owned merge/save/feedback callbacks for capture collection.</summary>
    public interface IClipCaptureCollectionHost<TRow> where TRow : class
    {
        /// <summary>
        /// TRow is constrained to reference types, so an implementation can return null when there
        /// is no merge target.
        /// </summary>
        TRow FindMergeTarget(TRow captured);

        ClipCommittedCaptureTarget<TRow> FindCommittedMergeTarget(TRow captured);

        void SetCreateTime(TRow row, DateTime createTime);

        void Save(TRow row);

        void SaveCommittedMergeTarget(ClipCommittedCaptureTarget<TRow> target);

        void DiscardMergedCaptureArtifact(TRow captured, TRow mergeTarget);

        ClipCaptureFeedbackDecision GetFeedbackDecision();

        void ShowCopyMessage(TRow row);
    }

    public interface IClipCaptureOwnerTarget
    {
        void SetCaptureAllowed(bool allowed);

        bool HasTerminalCaptureSubscriptionFailure { get; }
    }

    /// <summary>
    /// Host callbacks used while preparing a clipboard capture.
    /// </summary>
    public interface IClipCapturePreparationHost<TContent, TRow>
        where TContent : class
        where TRow : class
    {
        string GetForegroundProcessName();

        bool ShouldSkipCapture(string rawForegroundProcess);

        /// <summary>
        /// Returns a bool and the content together as one ValueTuple instead of through an out
        /// parameter.
        /// </summary>
        ValueTuple<bool, TContent> ReadClipboardItem();

        ClipCaptureFeedbackDecision GetFeedbackDecision();

        string NormalizeSourceProcessName(string rawForegroundProcess);

        void OnSourceProcessReady(string sourceProcessName);

        TContent PostProcessContent(TContent content, string sourceProcessName);

        TRow CreateItem(TContent content, string sourceProcessName);

        string GetSummary(TContent content);

        void ScheduleChangedAction(string actionId, string summary);
    }

    /// <summary>
    /// Mutating retention cleanup host; rows are removed via <see cref="Remove"/>.
    /// </summary>
    public interface IClipRetentionCleanupHost<TRow>
    {
        /// <summary>
        /// TRow has no class constraint here, unlike the other hosts, so rows may also be value
        /// types.
        /// </summary>
        IEnumerable<TRow> GetItems();

        int GetMaxNonPinnedItems();

        bool IsPinned(TRow row);

        DateTime GetCreateTime(TRow row);

        int GetSubIndex(TRow row);

        /// <summary>
        /// Takes a read-only list, so rows to remove are passed as one batch in a single call.
        /// </summary>
        void Remove(IReadOnlyList<TRow> rows);

        void OnBulkCleanupSkipped(int count);

        void OnItemsRemoved(int count, int limit);

        bool ShouldCleanUpImages();

        void CleanUpImages();
    }
}
