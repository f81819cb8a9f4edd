/*
 * Immutable summary of one action. The constructor turns a null id or title into an empty string,
 * while every other optional field keeps null, so callers can rely on Id and Title never being
 * null.
 */
using System;

namespace Quicker.PluginSdk.Host
{
    public sealed class ActionBrief
    {
        public ActionBrief(string id, string title, string shareOrSourceId = null, string dataSummary = null, string icon = null, string description = null, string contextMenuData = null, DateTime? lastEditTimeUtc = null)
        {
            Id = id ?? string.Empty;
            Title = title ?? string.Empty;
            ShareOrSourceId = shareOrSourceId;
            DataSummary = dataSummary;
            Icon = icon;
            Description = description;
            ContextMenuData = contextMenuData;
            LastEditTimeUtc = lastEditTimeUtc;
        }

        public string Id { get; }

        public string Title { get; }

        public string ShareOrSourceId { get; }

        public string DataSummary { get; }

        public string Icon { get; }

        public string Description { get; }

        public string ContextMenuData { get; }

        public DateTime? LastEditTimeUtc { get; }

        /// <summary>
        /// Yields "Title (Id)" when a title exists; for example, title "Copy" and id "a1" give
        /// "Copy (a1)". With an empty title only the id is returned, and that id may itself be
        /// empty.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Title))
            {
                return Title + " (" + Id + ")";
            }

            return Id;
        }
    }
}
