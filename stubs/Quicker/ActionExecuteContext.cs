// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the context an
// action runs in, with its variables, expressions, per-action states, cache and sub-program calls,
// and the point the action was started at.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quicker.Common;
using Quicker.Public.Entities;
using Quicker.Public.Interfaces;
using Quicker.Utilities.UI;
using Z.Expressions;

namespace Quicker.Domain.Actions
{
    public class ActionExecuteContext : IActionContext
    {
        private static readonly Regex VarKey = new Regex("\\{([^}^{]+)\\}");
        private static readonly Dictionary<string, (object Value, DateTime Expires)> Cache = new Dictionary<string, (object, DateTime)>();
        private static int _lastId;
        private readonly ActionItem _action;
        private readonly ActionExecuteContext _parent;
        private readonly EvalContext _eval = new EvalContext();

        public ActionExecuteContext(ActionItem action, PointTargetInfo targetInfo, AppServer server, bool b, int n,
            ActionExecuteContext parent, string inputParam)
        {
            _action = action;
            _parent = parent;
            TargetInfo = targetInfo;
            Id = Interlocked.Increment(ref _lastId);
            if (inputParam != null) CustomData["quicker_in_param"] = inputParam;
        }

        public PointTargetInfo TargetInfo { get; }

        public int Id { get; }

        public bool IsRootContext => _parent == null;

        public string ActionId => _action?.Id;

        public string ActionTitle => _action?.Title;

        public ActionExtraContextData ExtraData { get; set; } = new ActionExtraContextData();

        public string ReturnResult { get; set; }

        /// <summary>The action's variables; the evaluator resolves bare variable names from here.</summary>
        public Dictionary<string, object> CustomData { get; } = new Dictionary<string, object>();

        public TriggerType ActionTrigger { get; set; }

        public IntPtr ActiveWindowHwnd { get; set; }

        public IActionContext GetRootContext() => _parent?.GetRootContext() ?? this;

        public object GetVarValue(string name) => CustomData.TryGetValue(name, out var value) ? value : null;

        public void SetVarValue(string name, object value) => CustomData[name] = value;

        public IDictionary<string, object> GetVariables() => CustomData;

        public object TryGetValue(string name, object defaultValue) => CustomData.TryGetValue(name, out var value) ? value : defaultValue;

        public EvalContext GetEvalContext() => _eval;

        public object EvalExpression(string expression, bool onUiThread)
        {
            if (expression.StartsWith("$="))
            {
                var values = new Dictionary<string, object>();
                var code = VarKey.Replace(expression.Substring(2), m =>
                {
                    if (!CustomData.TryGetValue(m.Groups[1].Value, out var value)) return m.Value;
                    values["v_" + m.Groups[1].Value] = value;
                    return "v_" + m.Groups[1].Value;
                });
                return _eval.Execute(code, values);
            }
            if (expression.StartsWith("$$"))
            {
                return VarKey.Replace(expression.Substring(2), m => CustomData.TryGetValue(m.Groups[1].Value, out var value) ? Convert.ToString(value) : m.Value);
            }
            return expression;
        }

        private string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quicker", "states", $"state_{ActionId}.json");

        public void WriteState(string key, string value)
        {
            var state = File.Exists(StatePath) ? JObject.Parse(File.ReadAllText(StatePath)) : new JObject { ["ActionId"] = ActionId, ["IconUrl"] = _action?.Icon, ["States"] = new JObject() };
            var states = (JObject)state["States"];
            if (value == "*NULL*") states.Remove(key);
            else states[key] = JsonConvert.SerializeObject(value);
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            File.WriteAllText(StatePath, state.ToString());
        }

        public string ReadState(string key, string defaultValue)
        {
            var text = File.Exists(StatePath) ? (string)JObject.Parse(File.ReadAllText(StatePath))["States"]?[key] : null;
            return text == null ? defaultValue : JsonConvert.DeserializeObject<string>(text);
        }

        public void WriteCache(string key, object value, int maxKeepSeconds)
        {
            lock (Cache) Cache[key] = (value, DateTime.UtcNow.AddSeconds(maxKeepSeconds));
        }

        public object ReadCache(string key, object defaultValue)
        {
            lock (Cache) return Cache.TryGetValue(key, out var entry) && entry.Expires > DateTime.UtcNow ? entry.Value : defaultValue;
        }

        public object RemoveCache(string key)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue(key, out var entry)) return null;
                Cache.Remove(key);
                return entry.Value;
            }
        }

        public void ClearCache()
        {
            lock (Cache) Cache.Clear();
        }

        public Task<IDictionary<string, object>> RunSpAsync(string spNameOrId, object input) => Task.FromResult(RunSubProgram(spNameOrId, input));

        public IDictionary<string, object> RunSp(string spNameOrId, IDictionary<string, object> input) => RunSubProgram(spNameOrId, input);

        /// <summary>
        /// Finds the global sub-program by id or name (a reference "@@id@n@name" by either) and
        /// returns its output variables: the input of the same key, else the default value.
        /// </summary>
        private static IDictionary<string, object> RunSubProgram(string spNameOrId, object input)
        {
            var values = input as IDictionary<string, object>
                ?? input?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(input))
                ?? new Dictionary<string, object>();
            var parts = spNameOrId.StartsWith("@@") ? spNameOrId.Substring(2).Split('@') : new[] { spNameOrId };
            var sub = AppState.DataService.GlobalSubPrograms.FirstOrDefault(s => s.Id == parts[0] || s.Name == parts[parts.Length - 1])
                ?? throw new KeyNotFoundException("Subprogram not found: " + spNameOrId);
            AppState.Records.Add($"subprogram {sub.Id} {JsonConvert.SerializeObject(values)}");
            return sub.Variables.Where(v => v.IsOutput)
                .ToDictionary(v => v.Key, v => values.TryGetValue(v.Key, out var value) ? value : v.DefaultValue);
        }
    }
}

namespace Quicker.Utilities.UI
{
    public class PointTargetInfo
    {
        public System.Drawing.Point Point { get; set; }

        public IntPtr HWnd { get; set; }

        public uint Pid { get; set; }

        public string Exe { get; set; }

        public bool IsOnQuicker { get; set; }

        public bool IsOnMainWindow { get; set; }

        public bool IsOnImageViewer { get; set; }

        public bool IsOnNonPopupWindow { get; set; }

        public bool IsInBlackList { get; set; }

        public bool IsDisabledFullScreenWindow { get; set; }

        public bool IsFullscreenWindow { get; set; }
    }
}
