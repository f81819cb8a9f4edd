// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the action item,
// its enums, the expression input parameter, cloud state and JSON helpers that plug-ins reach.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Quicker.Common
{
    [Serializable]
    public class ActionItem
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Icon { get; set; }

        public string TemplateId { get; set; }

        public string SharedActionId { get; set; }

        public string Data { get; set; }

        public string ContextMenuData { get; set; }

        public ActionType ActionType { get; set; }

        public DateTime? LastEditTimeUtc { get; set; }

        public DateTime? ShareTimeUtc { get; set; }

        public bool EnableEvaluateVariable { get; set; }

        public int TemplateRevision { get; set; }
    }

    [Serializable]
    public class ActionItemDragObject
    {
        public ActionItem Action { get; set; }
    }

    public class ActionProfile
    {
    }

    public enum ActionType
    {
        XAction = 24
    }

    public enum ActionTrigger
    {
        Unknown,
        SelfAction
    }

    public enum TriggerType
    {
        NA, Panel, TriggerKey, FloatButton, FloatPanel, DashboardWindow, ActionEditor, CircleMenu, SearchWindow, Gesture,
        OtherMouse, Hotkey, HotkeyWatcher, PowerKeys, App, Extern, AutoRun, ContextMenu, LeftButtonPlus, ScrollOnButton,
        AdvancedMouseAction, Association, TextCommand, SearchInput, SearchCallback, BrowserContextMenu, WebpageButton, EventTrigger, SearchContextMenu, QuickScreenShot
    }
}

namespace Quicker.Common.Vm.Expression
{
    public class ExpressionInputParam
    {
        public Quicker.Public.Actions.VarType VarType { get; set; }

        public string Key { get; set; }

        public string Description { get; set; }

        public string SampleValue { get; set; }
    }
}

namespace Quicker.Public
{
    public class CloudState
    {
        private static readonly Dictionary<string, string> Store = new Dictionary<string, string>();

        public Task<string> ReadTextAsync(string key, double timeoutSeconds)
        {
            lock (Store) return Task.FromResult(Store.TryGetValue(key, out var value) ? value : null);
        }

        public Task SaveTextAsync(string key, string value, double timeoutSeconds)
        {
            lock (Store)
            {
                if (value == "*NULL*") Store.Remove(key);
                else Store[key] = value;
            }
            return Task.CompletedTask;
        }

        internal static void Clear()
        {
            lock (Store) Store.Clear();
        }
    }
}

namespace Quicker.Public.Entities
{
    public class ActionExtraContextData
    {
    }
}

namespace Quicker.Public.Extensions
{
    public static class CommonExtensions
    {
        public static string ToJson(object value, bool a, bool b, bool c) => JsonConvert.SerializeObject(value);

        public static T JsonToObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
