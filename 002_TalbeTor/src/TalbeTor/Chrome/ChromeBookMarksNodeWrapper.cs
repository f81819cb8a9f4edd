/*
 * Wraps one node of the browser's bookmark tree, parsed from JSON returned by the extension. A
 * node with a children array is treated as a folder, and EnumChild walks the subtree lazily.
 * GetIcon and Execute choose by node kind in the same order: folder first, then settings page or
 * empty URL, then an ordinary link. Remove and folder navigation send scripts through Browser.
 */
using Prilalio.Utils.Extension;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TalbeTor.Chrome
{
    public class ChromeBookMarksNodeWrapper: JTokenWrapper
    {
        public ChromeBookMarksNodeWrapper(object obj):base(obj)
        {
        }
        /// <summary>
        /// dateAdded holds Unix milliseconds, so a value of 1000 gives one second after the epoch.
        /// </summary>
        public DateTimeOffset DateAdded_Time => DateTimeOffset.FromUnixTimeMilliseconds(dateAdded);
        public long dateAdded => GetProperty<long>();
        public DateTimeOffset DateGroupModified_Time => DateTimeOffset.FromUnixTimeMilliseconds(dateGroupModified);
        public long dateGroupModified => GetProperty<long>();
        public string id => GetProperty<string>();
        public int parentId => GetProperty<int>();
        public string title => GetProperty<string>();
        public string url => GetProperty<string>();
        public bool IsSettingsUrl()
        {
            return url.GetAuthority() == "settings";
        }

        public string GetIcon()
        {
            // Folders are checked first, so a folder never reaches the URL parsing below.
            if (IsFavorite)
            {
                return "fa:Light_Folder";
            }
            if (string.IsNullOrEmpty(url))
            {
                return "fa:Light_Bookmark";
            }
            try
            {
                // Authority includes a non-default port, so a page on host h:8080 yields "h:8080"
                // for the favicon request below.
                var authority = new Uri(url).Authority;
                if (authority == "settings")
                {
                    return "fa:Solid_Cog:#FF1C75E9";
                }
                return $"https://helperservice.getquicker.cn/favicon/get/{authority}";
            }
            catch (UriFormatException)
            {
                return "fa:Light_Bookmark";
            }
            catch (ArgumentNullException)
            {
                return "fa:Light_Bookmark";
            }
        }


        public JArray children => (JArray)GetProperty();
        /// <summary>
        /// Any children array, even an empty one, marks a folder; HasChild also requires content.
        /// </summary>
        public bool IsFavorite => children != null;
        public bool HasChild => children?.HasContent() == true;
        public IEnumerable<ChromeBookMarksNodeWrapper> EnumChild()
        {
            // Leaf nodes yield an empty sequence; each child is re-wrapped every time it is
            // enumerated.
            if (children == null) yield break;
            foreach (var item in children)
            {
                yield return new ChromeBookMarksNodeWrapper(item);
            }
        }
        public void Remove()
        {
            // The id is placed inside single quotes in the script; the call waits for the reply
            // with the default one-second timeout.
            Browser.RunBackgroundScript($"chrome.bookmarks.remove('{id}');");
        }
        public void Execute()
        {
            if (IsFavorite)
            {
                // Folders open the bookmark manager at that folder, going through the extension so
                // an open tab can be reused.
                Browser.OpenUrl($"chrome://bookmarks/?id={id}");
            }
            else if (IsSettingsUrl())
            {
                // Settings pages also go through Browser.OpenUrl, while other non-empty URLs are
                // handed straight to CommonUtil.TryOpenFileOrUrl; empty URLs do nothing.
                Browser.OpenUrl(url);
            }
            else if (!string.IsNullOrEmpty(url))
            {
                Prilalio.Utils.CommonUtil.TryOpenFileOrUrl(url);
            }
        }
    }
}
