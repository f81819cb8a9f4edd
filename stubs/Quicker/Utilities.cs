// Stand-in for the automation host Quicker (a whole host program, not rebuilt): notifications,
// observable collections and the browser extension channel. Notifications and scripts are
// recorded; a script's reply comes from a handler the caller sets, as a browser would compute it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using Quicker.Domain.Actions;

namespace Quicker.Utilities
{
    public static class AppHelper
    {
        /// <summary>Every notification shown, in order.</summary>
        public static List<(string Level, string Message, bool Flag)> Shown { get; } = new List<(string, string, bool)>();

        public static void ShowSuccess(string message) => Shown.Add(("Success", message, false));

        public static void ShowWarning(string message, bool flag) => Shown.Add(("Warning", message, flag));

        public static void ShowInformation(string message, bool flag, object extra) => Shown.Add(("Information", message, flag));

        public static void ShowError(string message, bool flag) => Shown.Add(("Error", message, flag));
    }

    public class SmartCollection<T> : ObservableCollection<T>
    {
    }
}

namespace Quicker.Utilities._3rd
{
    public class FullyObservableCollection<T> : ObservableCollection<T>
    {
    }
}

namespace Quicker.Utilities._3rd.Chrome
{
    public class BrowserRespMessage<T>
    {
        public T Data { get; set; }
    }

    public class TargetBrowserInfo
    {
    }

    public static class ChromeControl
    {
        /// <summary>Every script sent to the browser extension, in order.</summary>
        public static List<string> Scripts { get; } = new List<string>();

        /// <summary>Computes the extension's reply data from a script, as the browser would.</summary>
        public static Func<string, JToken> ScriptHandler { get; set; }

        public static BrowserRespMessage<JToken> RunBackgroundScriptForMV3(TargetBrowserInfo target, string script,
            bool waitReply, int timeoutMs, ActionExecuteContext context, bool wait = true) => Run(script);

        public static BrowserRespMessage<JToken> RunBackgroundScript(string browser, string script, bool wait, int timeoutMs,
            string extensionIdForReconnect = null) => Run(script);

        private static BrowserRespMessage<JToken> Run(string script)
        {
            Scripts.Add(script);
            return new BrowserRespMessage<JToken> { Data = ScriptHandler?.Invoke(script) };
        }
    }
}
