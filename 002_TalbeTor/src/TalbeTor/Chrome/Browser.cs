/*
 * Static entry point for browser work in which one shared ChromeControlWrapper runs extension
 * scripts that read the active tab or execute any background script. OpenUrl first tries to reuse
 * or open a tab through the extension and then brings a browser window forward, falling back to
 * CommonUtil.TryOpenFileOrUrl if that throws. ActiveBrowser and GetCurrentName check the
 * foreground window first and use the process name from GetDefaultBrowser only when that window
 * isn't a browser.
 */
using Prilalio.Utils;
using Prilalio.Utils.Win32;
using Newtonsoft.Json.Linq;
using Quicker.Utilities._3rd.Chrome;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace TalbeTor.Chrome
{
    public static class Browser
    {
        public static readonly string SPNAME_BORWSER = "@@968051ff-e484-4088-0396-08d96ff337a7@0@程序集交互_获取标签页信息";
        /// <summary>
        /// Shared by every method here, so all scripts go through this one wrapper instance.
        /// </summary>
        public static ChromeControlWrapper ChromeControl = new ChromeControlWrapper();
        public static async Task<ChromeTabWrapper> GetCurrentTabInfoAsync()
        {
            // Runs the blocking script round trip on the thread pool so the awaiting caller isn't
            // held while the browser replies.
            return await Task.Run(GetCurrentTab);
        }

        public static ChromeTabWrapper GetCurrentTab()
        {
            var tabs = ChromeControl.GetCurrentTabs();
            // The query asks only for the active tab of the current window; the result is null
            // when the reply holds no tab.
            return tabs.FirstOrDefault();
        }
        public static BrowserRespMessage<JToken> RunBackgroundScript(string script, bool wait = true, int timeoutMs = 1000)
        {
            return ChromeControl.RunBackgroundScript(script, wait, timeoutMs);
        }
        public static void OpenUrl(string url)
        {
            try
            {
                // Invalid URIs are swallowed inside OpenOrActiveUrl and never reach the catch
                // below; only other exceptions trigger the fallback.
                PrilalioCode.OpenOrActiveUrl(url);

                ActiveBrowser();
            }
            catch
            {
                CommonUtil.TryOpenFileOrUrl(url);
            }
        }
        static string GetDefaultBrowser()
        {
            QuickerUtil.CheckIsInQuicker();
            return "chrome";
        }
        public static void ActiveBrowser()
        {
            var hwnd = NativeMethods.GetForegroundWindowHandle();
            var winProperty = WinProperty.Get(hwnd);
            if (!winProperty.IsBrowser)
            {
                // Only a process with a main window qualifies, because its handle is what gets
                // shown; if none qualifies, nothing happens.
                var process = Process.GetProcessesByName(GetDefaultBrowser()).FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
                if (process != null)
                {
                    WinProperty.Get(process.MainWindowHandle).Show();
                }
            }
        }

        public static string GetCurrentName()
        {
            var hwnd = NativeMethods.GetForegroundWindowHandle();
            var winProperty = WinProperty.Get(hwnd);
            if (winProperty.IsBrowser)
            {
                return winProperty.ProcessName;
            }
            else
            {
                // Returns "chrome" whenever the foreground window isn't a browser.
                return GetDefaultBrowser();
            }
        }
    }

}
