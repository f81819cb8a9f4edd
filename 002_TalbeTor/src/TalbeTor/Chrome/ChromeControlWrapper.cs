/*
 * Sends JavaScript to the browser extension through the host's static ChromeControl and turns the
 * JSON replies into wrapper objects. Each query script answers by calling sendReplyToQuicker with
 * the serial qk_msg_serial, and CallbackWithArray wraps every element of the returned array.
 * RunBackgroundScript tries the MV3 route with the current action context first and falls back to
 * the older browser-name route when that throws. GetDefaultBrowser separately reads the registry
 * to find the executable that handles http links.
 */
using Prilalio.Utils.Extension;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Quicker.Domain.Actions;
using Quicker.Utilities._3rd.Chrome;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace TalbeTor.Chrome
{
    public class ChromeControlWrapper : ReflectStaticClassWrapper
    {
        static readonly ILog _log = LogManager.GetLogger(typeof(ChromeControlWrapper));
        /// <summary>
        /// Resolves the host's ChromeControl type by its assembly-qualified name; reflection
        /// members of the base class use it.
        /// </summary>
        protected override Type GetObjectType()
        {
            return Type.GetType("Quicker.Utilities._3rd.Chrome.ChromeControl, Quicker");
        }
        public ChromeControlWrapper()
        {
        }
        public string GetDefaultBrowser()
        {
            // The user's http choice is stored as a ProgId; its open command is looked up under
            // Classes, machine-wide first and then per user.
            var subKey = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
            var systemPath = @"SOFTWARE\Classes\";
            string progId, browser;
            using (var userChoice = Registry.CurrentUser.OpenSubKey(subKey, false))
            {
                progId = userChoice.GetValue("ProgId").ToString();
            }
            var software = Registry.LocalMachine.OpenSubKey(systemPath + progId, false);
            if (software == null)
            {
                software = Registry.CurrentUser.OpenSubKey(systemPath + progId, false);
            }
            using (software)
            using (var command = software.OpenSubKey(@"shell\open\command"))
            {
                browser = command.GetValue("").ToString();
            }
            // Strips arguments from the command line: "\"C:\\Apps\\b.exe\" --single-argument %1"
            // splits at "--", keeping "C:\\Apps\\b.exe" once the quotes are removed and the string
            // is trimmed.
            if (browser.Contains("--"))
            {
                browser = browser.Split(new string[] { "--" }, StringSplitOptions.RemoveEmptyEntries)[0].Replace("\"", "").Trim();
            }
            else if (browser.Contains("%"))
            {
                // For "\"C:\\Apps\\b.exe\" \"%1\"" the split on quote-space keeps
                // "\"C:\\Apps\\b.exe", and removing the quote leaves the path; a command with
                // neither marker is returned unchanged.
                browser = browser.Split(new string[] { "\" " }, StringSplitOptions.RemoveEmptyEntries)[0].Replace("\"", "").Trim();
            }
            return browser;
        }
        string GetBrowser()
        {
            return Browser.GetCurrentName();
        }
        TargetBrowserInfo GetTargetBrowserInfo()
        {
            return new TargetBrowserInfo();
        }
        public IList<ChromeTabWrapper> GetCurrentTabs()
        {

            // Asks for the active tab of the focused window only; GetAllTabs below uses an empty
            // filter to get every tab.
            var script = @"
chrome.tabs.query({ active: true, currentWindow: true }, tabs => {
    sendReplyToQuicker(true, ""ok"", tabs, qk_msg_serial);
})
";
            // ToList runs the script once here; GetAllTabs returns the lazy sequence, so its
            // script runs each time that sequence is enumerated.
            return CallbackWithArray<ChromeTabWrapper>(script).ToList();
        }
        public IEnumerable<ChromeTabWrapper> GetAllTabs()
        {
            var script = @"
chrome.tabs.query({}, tabs => {
    sendReplyToQuicker(true, ""ok"", tabs, qk_msg_serial);
})
";
            return CallbackWithArray<ChromeTabWrapper>(script);
        }
        /// <summary>
        /// An iterator: nothing is sent until enumeration starts, and a reply whose Data isn't a
        /// JArray yields an empty sequence.
        /// </summary>
        IEnumerable<T> CallbackWithArray<T>(string script) where T : JTokenWrapper
        {
            var resp = RunBackgroundScript(script);
            var arr = resp.Data as JArray;
            if (arr != null)
            {
                foreach (var item in arr)
                {
                    yield return JTokenHelper.ToWrapper<T>(item);
                }
            }
        }
        public List<ChromeBookMarksNodeWrapper> GetAllBookMarks()
        {
            var script = @"
chrome.bookmarks.getTree(bookmarks=>{
    sendReplyToQuicker(true, ""ok"", bookmarks, qk_msg_serial);
});
";
            // getTree replies with the root node(s) only; deeper nodes are reached through
            // EnumChild.
            return CallbackWithArray<ChromeBookMarksNodeWrapper>(script).ToList();
        }
        /// <summary>
        /// With wait false, null is returned on both routes even though a response object exists,
        /// so fire-and-forget callers never see a result.
        /// </summary>
        public BrowserRespMessage<JToken> RunBackgroundScript(string script, bool wait = true, int timeoutMs = 1000)
        {
            try
            {
                var context = ActionExecuteContextWrapper.Default.Obj;
                var response = ChromeControl.RunBackgroundScriptForMV3(GetTargetBrowserInfo(), script,
                    wait, timeoutMs, context as ActionExecuteContext, wait: wait);
                // Every reply on the MV3 route is logged as JSON passed through
                // ToShortString(1000).
                _log.Info(response.ToJson(false, false).ToShortString(1000));
                if (!wait) return null;
                return response;
            }
            catch (Exception ex)
            {
                _log.Error("执行浏览器脚本出错", ex);
                // The fallback addresses the browser by the name from Browser.GetCurrentName,
                // which is the foreground browser's process name or "chrome".
                var response = ChromeControl.RunBackgroundScript(GetBrowser(), script, wait, timeoutMs, extensionIdForReconnect: (string)null);
                if (!wait) return null;
                return response;
            }
        }
    }
}
