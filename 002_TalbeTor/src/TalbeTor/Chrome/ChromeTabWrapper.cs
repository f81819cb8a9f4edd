/*
 * Gives typed read access to the fields of one tab object from the extension's chrome.tabs
 * replies, each by an explicit cast of GetProperty, plus a helper that picks an icon URL for the
 * tab.
 */
using Prilalio.Utils.Extension;
using System;

namespace TalbeTor.Chrome
{
    public class ChromeTabWrapper : JTokenWrapper
    {
        public ChromeTabWrapper(object obj):base(obj)
        {
        }

        public bool active => (bool)GetProperty();

        public bool audible => (bool)GetProperty();

        public bool autoDiscardable => (bool)GetProperty();

        public bool discarded => (bool)GetProperty();

        public string favIconUrl => (string)GetProperty();
        /// <summary>
        /// An icon URL starting with "http" is used as is; anything else, such as a data: URI or an
        /// empty value, falls back to the favicon service keyed by the authority of the tab's own
        /// URL.
        /// </summary>
        public string GetQuickerIconUrl()
        {
            var fav = favIconUrl;
            if (fav.HasData() && fav.StartsWith("http"))
            {
                return fav;
            }
            return $"https://helperservice.getquicker.cn/favicon/get/{new Uri(url).Authority}";
        }
        public int groupId => (int)GetProperty();

        public int height => (int)GetProperty();

        public bool highlighted => (bool)GetProperty();

        public int id => (int)GetProperty();

        public bool incognito => (bool)GetProperty();

        public int index => (int)GetProperty();

        public bool pinned => (bool)GetProperty();

        public bool selected => (bool)GetProperty();

        public string title => (string)GetProperty();

        public string url => (string)GetProperty();

        public int width => (int)GetProperty();

        public int windowId => (int)GetProperty();
    }
}
