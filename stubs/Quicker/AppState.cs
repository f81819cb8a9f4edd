// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the application
// state with its in-memory action store, the action server that runs and edits actions, and the
// edit and recent-action managers. Every call is recorded so that a caller can see what it asked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Quicker.Common;
using Quicker.Domain.Actions.X.StepRunners;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Domain.Services;
using Quicker.Public.Interfaces;
using Quicker.Utilities;

namespace Quicker.Domain
{
    public static class AppState
    {
        private static RecentActionMgr _recentActionMgr = new RecentActionMgr();

        private static ActionEditMgr _actionEditMgr = new ActionEditMgr();

        public static IntPtr MainWinHandle { get; set; }

        public static int ClipboardSequenceNumber { get; set; }

        public static DataService DataService { get; private set; } = new DataService();

        public static AppServer AppServer { get; private set; } = new AppServer();

        public static StepRunnerService StepRunnerService { get; } = new StepRunnerService();

        /// <summary>What the host was asked to do, in order: runs, edits, shares, votes, deletes.</summary>
        public static List<string> Records { get; } = new List<string>();

        /// <summary>An action or sub-program to open in the designer; the main window handles it.</summary>
        internal static event Action<object> EditRequested;

        internal static void RequestEdit(object target) => EditRequested?.Invoke(target);

        private static ActionEditMgr GetActionEditMgr() => _actionEditMgr;

        internal static RecentActionMgr RecentActions => _recentActionMgr;

        public static void Reset()
        {
            _recentActionMgr = new RecentActionMgr();
            _actionEditMgr = new ActionEditMgr();
            DataService = new DataService();
            AppServer = new AppServer();
            StepRunnerService.Clear();
            Records.Clear();
            Quicker.Utilities._3rd.Chrome.ChromeControl.Scripts.Clear();
            Quicker.Utilities._3rd.Chrome.ChromeControl.ScriptHandler = null;
            AppHelper.Shown.Clear();
            Quicker.Public.CloudState.Clear();
            MainWinHandle = IntPtr.Zero;
            ClipboardSequenceNumber = 0;
        }
    }

    public class DataService
    {
        private readonly List<(ActionItem, ActionProfile)> _actions = new List<(ActionItem, ActionProfile)>();

        public Quicker.Utilities.SmartCollection<SubProgram> GlobalSubPrograms { get; } = new Quicker.Utilities.SmartCollection<SubProgram>();

        public (ActionItem, ActionProfile) GetActionById(string id) => _actions.FirstOrDefault(x => x.Item1.Id == id);

        public IEnumerable<ActionItem> GetAllActionItems() => _actions.Select(x => x.Item1).ToList();

        public SubProgram GetGlobalSubProgram(string idOrName) =>
            GlobalSubPrograms.FirstOrDefault(x => x.Id == idOrName) ?? GlobalSubPrograms.FirstOrDefault(x => x.Name == idOrName);

        public void AddAction(ActionItem action, ActionProfile profile = null) => _actions.Add((action, profile ?? new ActionProfile()));

        public bool RemoveAction(string id) => _actions.RemoveAll(x => x.Item1.Id == id) > 0;

        /// <summary>An action by id, then title, then the shared or template id it came from.</summary>
        internal ActionItem Resolve(string idOrNameOrSource) =>
            _actions.Select(x => x.Item1).FirstOrDefault(x => x.Id == idOrNameOrSource)
            ?? _actions.Select(x => x.Item1).FirstOrDefault(x => x.Title == idOrNameOrSource)
            ?? _actions.Select(x => x.Item1).FirstOrDefault(x => x.TemplateId == idOrNameOrSource || x.SharedActionId == idOrNameOrSource);
    }

    public class AppServer
    {
        private readonly List<string> _runs = new List<string>();

        public (bool, object, string) ExecuteActionByIdOrName(string idOrName, IActionContext parent, bool debug,
            bool wait, bool isSubAction, string param, TriggerType trigger = TriggerType.NA)
        {
            var action = AppState.DataService.Resolve(idOrName);
            if (action == null)
            {
                return (false, null, "Action not found: " + idOrName);
            }
            var run = $"run {idOrName} -> {action.Id} param={param} debug={debug} wait={wait} sub={isSubAction} trigger={trigger}";
            _runs.Add(run);
            AppState.Records.Add(run);
            return (true, null, null);
        }

        public void EditActionById(string idOrNameOrSource)
        {
            var action = AppState.DataService.Resolve(idOrNameOrSource);
            AppState.Records.Add($"edit {idOrNameOrSource} -> {action?.Id}");
            if (action != null) AppState.RequestEdit(action);
        }

        public void RunLastAction(ActionTrigger trigger)
        {
            var last = AppState.RecentActions.Items.FirstOrDefault();
            if (last.Id != null)
            {
                ExecuteActionByIdOrName(last.Id, null, false, false, false, last.Param);
            }
        }

        public string GetRunningActionsInfo() => string.Join(Environment.NewLine, _runs);
    }
}

namespace Quicker.Domain.Services
{
    public class ActionEditMgr
    {
        public Task<(bool, string)> UpdateSharedActionAsync(string id, string changeLog)
        {
            if (AppState.DataService.GetActionById(id).Item1 == null)
            {
                return Task.FromResult((false, "Action not found: " + id));
            }
            AppState.Records.Add($"update {id}: {changeLog}");
            return Task.FromResult((true, "Updated " + id));
        }

        public void CreateOrEditGlobalSubProgram(SubProgram sub)
        {
            AppState.Records.Add($"edit subprogram {sub?.Id}");
            if (sub == null) return;
            if (!AppState.DataService.GlobalSubPrograms.Contains(sub))
            {
                AppState.DataService.GlobalSubPrograms.Add(sub);
            }
            AppState.RequestEdit(sub);
        }

        public void ShareSubProgram(SubProgram sub, Window owner, bool isGlobal)
        {
            sub.ShareTimeUtc = DateTime.UtcNow;
            AppState.Records.Add($"share subprogram {sub.Id} global={isGlobal}");
        }

        public void ShareAction(ActionItem action, ActionProfile profile, Window owner)
        {
            action.ShareTimeUtc = DateTime.UtcNow;
            AppState.Records.Add($"share {action.Id}");
        }

        public void BuildMenuForActionButton(ContextMenu menu, ActionItem action, ActionProfile profile, double x, double y,
            Window owner, ActionTrigger trigger, bool showDelete)
        {
            var operations = new List<string> { "Run", "Edit", "Share" };
            if (showDelete) operations.Add("Delete");
            foreach (var operation in operations)
            {
                menu.Items.Add(new MenuItem { Header = operation, Tag = action });
            }
        }

        public Task<bool> DeleteAction(ActionProfile profile, ActionItem action, bool confirm)
        {
            var removed = AppState.DataService.RemoveAction(action.Id);
            if (removed) AppState.Records.Add($"delete {action.Id}");
            return Task.FromResult(removed);
        }

        public async Task VoteActionAsync(ActionItem item)
        {
            await Task.Yield();
            AppState.Records.Add($"vote {item.TemplateId}");
        }
    }

    public class RecentActionMgr
    {
        internal List<(string Id, string Param)> Items { get; } = new List<(string Id, string Param)>();

        public void RecordLastAction(string id, string param) => Items.Insert(0, (id, param));
    }
}
