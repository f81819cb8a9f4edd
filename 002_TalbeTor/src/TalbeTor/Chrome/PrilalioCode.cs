/*
 * Opens a URL in the browser or activates a tab that already shows it, using an embedded
 * JavaScript class. Each call sends the whole class source followed by one call on its instance
 * "code" as a single background script, without waiting for the reply.
 */
using Prilalio.Utils.Extension;
using Newtonsoft.Json.Linq;
using Quicker.Utilities._3rd.Chrome;
using System;
using System.Text;

namespace TalbeTor.Chrome
{
    public static class PrilalioCode
    {
        /// <summary>
        /// OpenUrl keeps tabs whose URL contains the requested one and sorts them shortest URL
        /// first. If there is no match, or the shortest is more than 100 characters longer than the
        /// request, it creates a new active tab; otherwise it activates that tab and focuses its
        /// window. For example, a 12-character URL whose only match is 150 characters long gets a
        /// new tab.
        /// </summary>
        const string EmbeddedPrilalioCodeJs = @"class PrilalioCode {
    /**
     * 
     * @param {chrome.tabs.Tab} tab 
     */
    ActiveTab(tab) {
        chrome.tabs.update(tab.id, { active: true });
        chrome.windows.update(tab.windowId, { focused: true });
    }

    /**打开标签页并激活
     * 或者直接激活以及打开的标签页 
     * @param {String} url
     * */
    OpenUrl(url) {
        var at = this.ActiveTab;
        chrome.tabs.query({}, function (tabs) {
            tabs = tabs.filter(x => x.url.indexOf(url) != -1).sort((a, b) => {
                if (a.url.length > b.url.length) return 1;
                else if (a.url.length < b.url.length) return -1;
                else return 0;
            })
            sendReplyToQuicker(true, ""ok"", tabs.length, qk_msg_serial);
            if (tabs.length == 0 || tabs[0].url.length - url.length > 100) {
                chrome.tabs.create({ url, active: true }, at);
            }
            else {
                at(tabs[0]);
            }
        })
    }
}

var code = new PrilalioCode();

";

        public static string Code => EmbeddedPrilalioCodeJs;

        static BrowserRespMessage<JToken> RunScript(string script)
        {
            // Prepending the class each time means the script is self-contained and defines "code"
            // before the call line uses it.
            StringBuilder sb = new StringBuilder(PrilalioCode.Code);
            sb.AppendLine();
            sb.AppendLine(script);
            // Passing wait false makes RunBackgroundScript return null, so the tab count the
            // script sends back is not read here.
            return Browser.RunBackgroundScript(sb.ToString(), false);
        }

        public static void OpenOrActiveUrl(string url)
        {
            // A null or empty URL sends no script.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }
            try
            {
                // Normalizes and escapes the URL through Uri, keeping escapes already in it; the JSON
                // encoding on the next line quotes it safely into the script.
                url = new Uri(url).AbsoluteUri;
                // A string that Uri cannot parse throws before this call, and the catch below ends
                // the method without opening anything.
                RunScript($"code.OpenUrl({url.ToJson(false, false)})");
            }
            catch (UriFormatException)
            {
            }
            catch (ArgumentNullException)
            {
            }
        }

    }
}
