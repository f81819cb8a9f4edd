/*
 * Static helpers that let code running inside the Quicker host reach its action data and its
 * editor windows. Lookups go through AppState.DataService, and the internal ActionEditMgr and
 * RecentActionMgr are found by reflection on AppState. Many members check IsInQuicker first and
 * return null, empty objects or fixed sample lists outside the host, while others touch AppState
 * directly and so need the host. Work on windows goes through
 * Application.Current.Dispatcher.Invoke. Variables and comment steps are passed to the editor
 * through the clipboard as JSON built from StepDtoTemplate, and expressions run in a
 * caller-supplied EvalContext.
 */
using Prilalio.Utils.Extension;
using Quicker.Common;
using Quicker.PluginSdk.Host;
using Quicker.Public.Actions;
using Quicker.Public.Extensions;
using Quicker.Public.Interfaces;
using Quicker.View;
using Quicker.View.Controls;
using Quicker.View.X;
using Quicker.View.X.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Quicker.Utilities;
using Quicker.Domain.Actions;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Domain;
using Quicker.Domain.Actions.X;
using Quicker.Domain.Services;
using log4net;
using System.Windows.Controls.Primitives;
using Z.Expressions;
using CommonUtil = Prilalio.Utils.CommonUtil;
using ReflectionHelper = Prilalio.Utils.ReflectionHelper;
using UIHelper = Prilalio.Utils.UIHelper;
using WindowHelper = Prilalio.Utils.WindowHelper;

namespace TalbeTor
{
    public static class QuickerUtil
    {
        /// <summary>
        ///     动作不存在的图标
        /// </summary>
        public static readonly ActionItem DefaultAction = new ActionItem() { Icon = "fa:Light_ExclamationCircle:ref", Title = "动作不存在", Id = "" };
        /// <summary>
        /// JSON for a steps payload with no variables, one "sys:comment" step whose "note" input is
        /// empty, and no subprograms. CopyVars and CreateNote parse it again on every call and fill
        /// in only the copy, so this string is never changed.
        /// </summary>
        static readonly string StepDtoTemplate = "{\"Variables\":[],\"Steps\":[{\"StepRunnerKey\":\"sys:comment\",\"InputParams\":{\"note\":{\"VarKey\":null,\"Value\":\"\"}},\"OutputParams\":{},\"IfSteps\":null,\"ElseSteps\":null,\"Note\":\"\",\"Disabled\":false,\"Collapsed\":false}],\"SubPrograms\":[]}";

        static readonly ILog _log = LogManager.GetLogger(typeof(QuickerUtil));
        static readonly string[] _registeredVoteIds = new string[] { "dda51a2a-ebc4-4999-ec4f-08db9b9dff03", ActionTemplateId.CLIP_TEST, ActionTemplateId.CLIP };
        /// <summary>
        /// Mirrors QuickerHost.IsHosted. Members that test it fall back to null, empty objects or
        /// fixed lists when it is false, so their results outside the host are not real action
        /// data.
        /// </summary>
        public static bool IsInQuicker => QuickerHost.IsHosted;

        public static bool CheckIsInQuicker()
        {
            return IsInQuicker;
        }

        /// <summary>
        /// Use at the start of host-only code to fail early with InvalidOperationException rather
        /// than with a null reference further in.
        /// </summary>
        public static void EnsureIsInQuicker()
        {
            if (!IsInQuicker)
            {
                throw new InvalidOperationException("请在 Quicker 中使用此功能");
            }
        }

        /// <summary>
        ///    获取Quicker动作编辑管理器
        /// </summary>
        public static ActionEditMgr ActionEditMgr
        {
            get
            {
                // Outside the host this returns null, so callers such as UpdateAction, VoteAction
                // and EditGlobalSubProgramById fail with a null reference there.
                if (!IsInQuicker)
                {
                    return null;
                }
                try
                {
                    // Takes the first non-public static method of AppState whose return type is
                    // ActionEditMgr and calls it with no arguments. If no such method exists,
                    // First throws, and the empty catch below turns that into null. The lookup
                    // runs again on every property read.
                    var method = typeof(AppState).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).First(x => x.ReturnType == typeof(ActionEditMgr));
                    var actionEditMgr = method.Invoke(null, null) as ActionEditMgr;
                    if (actionEditMgr != null)
                    {
                        return actionEditMgr;
                    }
                }
                catch { }
                return null;
            }
        }
        
        /// <summary>
        ///    获取Quicker动作记录管理器
        /// </summary>
        public static RecentActionMgr RecentActionMgr
        {
            get
            {
                if (!IsInQuicker)
                {
                    return null;
                }
                try
                {
                    // Same approach with fields: the first non-public static field of type
                    // RecentActionMgr. The field is static, so the target passed to GetValue is
                    // not used to find the value.
                    var field = typeof(AppState).GetFields(BindingFlags.NonPublic | BindingFlags.Static).First(x => x.FieldType == typeof(RecentActionMgr));
                    var recentActionMgr = field.GetValue(AppState.AppServer) as RecentActionMgr;
                    if (recentActionMgr != null)
                    {
                        return recentActionMgr;
                    }
                }
                catch { }
                return null;
            }
        }
        #region QuickerApi

        
        /// <summary>
        ///   固定动作面板
        /// </summary>
        public static void PanelPinLock()
        {
            // Runs on the UI thread. It does nothing unless the main window handle resolves to a
            // PopupWindow. The lock toggle is clicked before the pin button, and the window is
            // then shown.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (WindowHelper.GetWindow(AppState.MainWinHandle) is PopupWindow win)
                {
                    UIHelper.TriggerClick((Button)win.FindName("BtnToggleLock"));
                    UIHelper.TriggerClick((Button)win.FindName("BtnPin"));
                    win.Show();
                }
            });
        }

        public static ActionProfile GetActioinProfileById(string actionId)
        {
            if (CheckIsInQuicker())
            {
                // Item2 of the lookup tuple is the profile. Unlike GetActionById, exceptions from
                // the lookup are not caught here, and outside the host a new empty ActionProfile
                // is returned instead of null.
                return AppState.DataService.GetActionById(actionId).Item2;
            }
            return new ActionProfile();
        }

        /// <summary>
        ///     根据动作Id获取动作,若不存在,则返回null
        /// </summary>
        /// <param name="actionId"></param>
        public static ActionItem GetActionById(string actionId)
        {
            if (IsInQuicker)
            {
                // Item1 is the action item. Any exception from the lookup, for example for an
                // unknown id, is swallowed and turns into null.
                try { return AppState.DataService.GetActionById(actionId).Item1; }
                catch { }
            }
            return null;
        }

        /// <summary>
        ///     根据动作Id获取上下文菜单设置
        /// </summary>
        /// <param name="actionId"></param>
        /// <returns></returns>
        public static string GetContextMenuDataById(string actionId)
        {
            // Returns "" both when the action does not exist and when its ContextMenuData is null,
            // so callers cannot tell these cases apart.
            return GetActionById(actionId)?.ContextMenuData ?? "";
        }

        /// <summary>
        ///     发布动作的更新
        /// </summary>
        /// <param name="id">动作Id</param>
        /// <param name="changeLog">更新说明</param>
        /// <returns>是否更新成功和相关反馈</returns>
        public static async Task<string> UpdateAction(string id, string changeLog)
        {
            // Only the message is returned; the success flag is discarded, so the caller has to
            // read the result from the text.
            var (_, msg) = await ActionEditMgr.UpdateSharedActionAsync(id, changeLog);
            return msg;
        }
        /// <summary>
        ///     发布动作的更新
        /// </summary>
        /// <param name="ids">批量动作Id</param>
        /// <param name="changeLog">更新说明</param>
        /// <returns>更新失败的动作反馈说明</returns>
        public static async Task<List<string>> UpdateActions(IEnumerable<string> ids, string changeLog)
        {
            List<string> error = new List<string>();
            // Ids are published one after another, never in parallel, with a 200 ms pause after
            // each. Example: for three ids where only the second fails, the returned list holds
            // one message and two success toasts are shown.
            foreach (var id in ids)
            {
                var (success, msg) = await ActionEditMgr.UpdateSharedActionAsync(id, changeLog);
                // The title comes first. If the action cannot be found, the title is null and the
                // message starts with "; ".
                msg = GetActionById(id)?.Title + "; " + msg;
                if (success)
                {
                    AppHelper.ShowSuccess(msg);
                    _log.Info(msg);
                }
                else
                {
                    error.Add(msg);
                    AppHelper.ShowWarning(msg, false);
                    _log.Warn(msg);
                }
                await Task.Delay(200);
            }
            return error;
        }


        public static IEnumerable<ActionItem> GetAllActionItems()
        {
            if (CheckIsInQuicker())
            {
                // Outside the host a fixed list of three items is returned. The first has both an
                // edit and a share time, the second only an edit time, and the third neither,
                // which gives list and sort code each combination to work on.
                return AppState.DataService.GetAllActionItems();
            }
            else
            {
                return new List<ActionItem>
                {
                    new ActionItem()
                    {
                        Title="aaaaaaaa",
                        LastEditTimeUtc=DateTime.UtcNow,
                        ShareTimeUtc=DateTime.UtcNow
                    },
                    new ActionItem()
                    {
                        Title="bbbbbbbb",
                        LastEditTimeUtc=DateTime.UtcNow,
                    },
                    new ActionItem()
                    {
                        Title="cccccccc",
                    }
                };
            }
        }

        public static SmartCollection<SubProgram> GetGlobalSubprograms()
        {
            if (CheckIsInQuicker())
            {
                return AppState.DataService.GlobalSubPrograms;
            }
            // Outside the host: three subprograms with distinct Ids and differing time fields. The
            // third uses local DateTime.Now, not UTC.
            return new SmartCollection<SubProgram>
            {
                new SubProgram()
                {
                    Name="aaa",
                    LastEditTimeUtc=DateTime.UtcNow,
                    ShareTimeUtc=DateTime.UtcNow,
                    Id="11111"
                },
                new SubProgram()
                {
                    Name="ccc",
                    Id="222222"
                },
                new SubProgram()
                {
                    Name="bbb",
                    LastEditTimeUtc=DateTime.Now,
                    Id="3333333"
                },
            };
        }

        /// <summary>
        ///     获取动作图标
        /// </summary>
        public static IEnumerable<string> GetActionIcon(params string[] actionIds)
        {
            return GetActionIcons(actionIds);
        }

        /// <summary>
        /// A lazy iterator, so lookups run only while the result is enumerated. Ids that do not
        /// resolve are skipped, so the result can be shorter than the input and its positions may
        /// not line up with the ids.
        /// </summary>
        public static IEnumerable<string> GetActionIcons(IList<string> actionIds)
        {
            foreach (var actionId in actionIds)
            {
                var action = GetActionById(actionId);
                // A missing action gives null here, which differs from a non-empty actionId, so
                // nothing is yielded for it.
                if (action?.Id == actionId)
                {
                    yield return action.Icon;
                }
            }
        }

        /// <summary>
        ///   获取编辑界面选中的变量
        /// </summary>
        public static List<ActionVariable> GetSelectedVars()
        {
            // Runs on the UI thread. The foreground window must be an ActionDesignerWindow, and
            // its private fields are read by name. Any missing piece produces null, which the ??
            // at the end turns into an empty list, so callers never receive null.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (!(WindowHelper.GetWindow(WindowHelper.GetForeGroundWindow()) is ActionDesignerWindow designer))
                {
                    return null;
                }
                UIElement editor = ReflectionHelper.GetField<SubProgramEditor>(designer, "SubProgramEditor");
                if (editor == null)
                {
                    return null;
                }
                // When the subprogram editor is hidden, the variable list control is used instead,
                // and its list box of the same name is read below.
                if (!editor.IsVisible)
                {
                    editor = ReflectionHelper.GetField<VariableListControl>(designer, "VariableListControl");
                }
                var lb = ReflectionHelper.GetField<ListBox>(editor, "LbVariables");
                if (lb == null)
                {
                    return null;
                }
                return lb.SelectedItems.Cast<ActionVariable>().ToList();
            }) ?? new List<ActionVariable>();
        }

        public static void CopyVars(List<ActionVariable> vars)
        {
            // Example: for variables a and b, the note becomes "$${a}{b}" and the plain text
            // becomes "{a}", a line break, then "{b}".
            var dto = StepDtoTemplate.TryJsonToObject<ActionStepsDto>();
            dto.Variables = vars;
            dto.Steps[0].InputParams["note"].Value = "$$" + vars.Select(x => $"{{{x.Key}}}").JoinToString("");
            var data = dto.ToJson(false, false);
            // The clipboard gets two formats in one DataObject: plain text for ordinary paste
            // targets, and the QuickerActionSteps JSON carrying the variable definitions for the
            // action editor. WPF clipboard calls need an STA thread such as the UI thread.
            var obj = new DataObject();
            obj.SetText(vars.Select(x => $"{{{x.Key}}}").JoinToString("\r\n"));
            obj.SetData(QuickerFormats.QuickerActionSteps, data);
            Clipboard.SetDataObject(obj);
        }

        public static string CreateNote(string note)
        {
            // Produces JSON for a single comment step holding note, with no variables. The result
            // is returned, not put on the clipboard.
            var dto = StepDtoTemplate.TryJsonToObject<ActionStepsDto>();
            dto.Steps[0].InputParams["note"].Value = note;
            var data = dto.ToJson(false, false);
            return data;
        }

        public static void CopyNewAction(string data, string title, string icon, string des)
        {
            // Builds an XAction item with variable evaluation turned off and the edit time set to
            // now. It is placed on the clipboard in QuickerActionItem format for pasting into the
            // host.
            var item = new ActionItem()
            {
                ActionType = ActionType.XAction,
                Title = title,
                Icon = icon,
                Data = data,
                Description = des,
                LastEditTimeUtc = DateTime.UtcNow,
                EnableEvaluateVariable = false,
            };
            Clipboard.SetData(QuickerFormats.QuickerActionItem, item);
        }

        public static ActionItem GetClipBoardAction()
        {
            // Returns null when the clipboard has no data in this format. Data of another type
            // makes the cast throw InvalidCastException.
            return (ActionItem)Clipboard.GetData(QuickerFormats.QuickerActionItem);
        }

        public static int GetGlobalSubprogramsCount()
        {
            // Unlike GetGlobalSubprograms, there is no hosted check and no fallback list here.
            return AppState.DataService.GlobalSubPrograms.Count();
        }

        public static bool IsDesinerWindow(IntPtr handle)
        {
            // IntPtr.Zero is taken to mean "the current foreground window".
            if (handle == IntPtr.Zero)
            {
                handle = WindowHelper.GetForeGroundWindow();
            }
            var win = WindowHelper.GetWindow(handle);
            return win is ActionDesignerWindow;
        }

        public static bool CheckSubRef(SubProgram sub, string id)
        {
            // An empty id would match every string in the Contains check below, so it is rejected
            // first.
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            // Only the nested subprograms and steps are serialized, and the id is searched for as
            // plain text. Any occurrence of the id in that JSON, including one inside a note,
            // counts as a reference.
            var str = new { sub.SubPrograms, sub.Steps }.ToJson(false, false);
            return str.Contains(id);
        }

        [Obsolete("接口失效")]
        public static void DeleteGlobalSubprogram(SubProgram sub, Window owner)
        {
            // A subprogram does not count as referencing itself. Action references are found by a
            // plain text search of each action's Data.
            bool usedBySubprogram = GetGlobalSubprograms().Where(x => x.Id != sub.Id && CheckSubRef(x, sub.Id)).Any();
            bool usedByAction = GetAllActionItems().Where(x => x.Data?.Contains(sub.Id) ?? false).Any();
            if (usedBySubprogram || usedByAction)
            {
                AppHelper.ShowWarning("此公共子程序被使用了，请查找相应的引用后再删除", false);
                return;
            }
            // Even after the user confirms, this branch only shows a warning and nothing is
            // deleted.
            if (System.Windows.MessageBox.Show(owner, "确认要删除子程序 " + sub.Name + " 么，此操作不可恢复", "删除子程序", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                AppHelper.ShowWarning("接口失效，无法删除", false);
            }
        }

        public static void EditGlobalSubProgramById(string idOrName)
        {
            // GetGlobalSubProgram receives the value as given, whether it is an id or a name.
            var sub = AppState.DataService.GetGlobalSubProgram(idOrName);
            ActionEditMgr.CreateOrEditGlobalSubProgram(sub);
        }

        public static string GetVarVersion(string idOrName)
        {
            var sub = AppState.DataService.GetGlobalSubProgram(idOrName);
            // First throws InvalidOperationException when the subprogram has no variable keyed
            // "version".
            return sub.Variables.First(x => x.Key == "version").DefaultValue;
        }

        public async static Task EditVarVersion(string idOrName, double version)
        {
            // Uses the invariant number format, so the decimal separator is always a dot.
            await EditVarVersion(idOrName, version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public async static Task EditVarVersion(string idOrName, string version)
        {
            // Opening the editor must happen on the UI thread. The window appears later, so it is
            // polled for below.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                EditGlobalSubProgramById(idOrName);
            });

            Window win = null;
            // Polls up to 30 times, 100 ms apart, so it waits at most about 3 seconds for a
            // designer window.
            for (int i = 0; i < 30; i++) //等待窗口出现
            {
                win = System.Windows.Application.Current.Dispatcher.Invoke<Window>(WindowHelper.GetWindow);
                if (win is ActionDesignerWindow)
                {
                    break;
                }
                await Task.Delay(100);
            }
            // If no designer window showed up in time, the method ends silently without changing
            // anything.
            if (win is ActionDesignerWindow designer)
            {
                await Task.Delay(200);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The edit waits until the designer has loaded. A missing "version" variable
                    // stops it before anything is changed or saved. Otherwise the old and new
                    // values are shown and the save button is clicked.
                    WindowHelper.DoActionOnLoaded(designer, () =>
                    {
                        var variable = designer.VariableList.Cast<ActionVariable>().FirstOrDefault(x => x.Key == "version");
                        if (variable == null)
                        {
                            return;
                        }
                        var oldVersion = variable.DefaultValue;
                        variable.DefaultValue = version;
                        AppHelper.ShowSuccess("版本变更 " + oldVersion + " => " + version + " ");
                        UIHelper.TriggerClick(designer.FindName("BtnSave") as Button);
                    });
                });
            }
        }

        /// <summary>
        ///    获取或设置当前编辑界面的动作数据(只读部分)
        /// </summary>
        /// <param name="option">1:获取&lt;br&gt;2:通过传入的动作Json进行编辑 &lt;br&gt;3:从剪贴板中粘贴</param>
        /// <param name="str_action">option等于2时，传入需要设置到当前编辑界面的动作json对象</param>
        /// <returns>
        ///    option等于1时，返回当前编辑界面的动作json对象
        ///    option等于2或3时，返回值为null
        /// </returns>
        public static string CurrentActionAccess(string option, string str_action)
        {
            // Runs on the UI thread and throws InvalidOperationException unless the foreground
            // window is an action designer. Option "1" returns the action as JSON; "2" and "3"
            // replace window.Action and then call the refresh method found by name; any other
            // option returns null.
            return System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (!(WindowHelper.GetWindow<ActionDesignerWindow>(WindowHelper.GetForeGroundWindow()) is ActionDesignerWindow window))
                {
                    throw new InvalidOperationException("Not ActionDesignerWindow");
                }

                switch (option)
                {
                    case "1":
                        return CommonExtensions.ToJson(window.Action, false, false, false);
                    case "2":
                        window.Action = CommonExtensions.JsonToObject<XAction>(str_action);
                        ReflectionHelper.CallMethod(window, GetActionDesignerUpdateMethodName());
                        break;
                    case "3":
                        // Only data in Quicker's own action-item format is used. Anything else on
                        // the clipboard leaves the designer unchanged.
                        if (Clipboard.ContainsData(QuickerFormats.QuickerActionItem))
                        {
                            if (Clipboard.GetData(QuickerFormats.QuickerActionItem) is ActionItem action)
                            {
                                window.Action = CommonExtensions.JsonToObject<XAction>(action.Data);
                                ReflectionHelper.CallMethod(window, GetActionDesignerUpdateMethodName());
                            }
                        }
                        break;
                    default: return null;
                }
                return null;
            });
        }

        static string GetActionDesignerUpdateMethodName()
        {
            // The method names come in the order GetMethods returns them, and this lookup depends
            // on that order.
            var list = typeof(ActionDesignerWindow).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Select(x => x.Name).ToList();
            var index = list.IndexOf("CheckIfCanSave");
            // Returns the name six entries after "CheckIfCanSave". If that name is missing,
            // IndexOf gives -1, Skip(-1) skips nothing, and entry 6 of the whole list is used
            // instead.
            return list.Skip(index).ElementAt(6);
        }
        #endregion
        #region Action公共方法

        /// <summary>
        ///   检查当前方法是否运行过
        /// </summary>
        /// <param name="context"></param>
        /// <param name="key"></param>
        /// <param name="version">版本号</param>
        public static bool CheckRootState(IActionContext context, string key, object version = null)
        {
            if (context.GetRootContext() is ActionExecuteContext root)
            {
                // The key is "$" followed by key and then version's text, which is empty for null.
                // Example: key "init" with version 2 gives "$init2". Note that "init" with version
                // 12 and "init1" with version 2 both give "$init12". A missing entry reads as
                // false.
                var result = root.CustomData.GetValueOrDefault($"${key}{version}", false);
                return Convert.ToBoolean(result);
            }
            return false;
        }

        /// <summary>
        ///   标注当前方法已经运行过
        /// </summary>
        /// <param name="context"></param>
        /// <param name="key"></param>
        public static void MarkRootState(IActionContext context, string key, object version = null)
        {
            // Writes the same composed key as CheckRootState. If the root context is not an
            // ActionExecuteContext nothing is stored, and CheckRootState keeps returning false.
            if (context.GetRootContext() is ActionExecuteContext root)
            {
                root.CustomData[$"${key}{version}"] = true;
            }
        }

        /// <summary>
        ///     获取动作Data目录文件夹:<code>MyDocuments/Quicker/{subpath}</code>
        /// </summary>
        /// <param name="subpath"></param>
        /// <returns></returns>
        public static string GetDataFolder(params string[] subpath)
        {
            // Example: ("a", "b") gives Documents\Quicker\a\b. With no arguments, sub is "" and
            // Path.Combine drops it, giving Documents\Quicker. The folder is not created here.
            var sub = string.Join(Path.DirectorySeparatorChar.ToString(), subpath);
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Quicker", sub);
            return path;
        }

        /// <summary>
        ///     注册程序集
        /// </summary>
        /// <param name="eval"></param>
        /// <param name="dll">程序集文件路径</param>
        /// <returns></returns>
        public static void RegisterAssembly(this EvalContext eval, string dll)
        {
            // The existence check gives a clear FileNotFoundException carrying the path before
            // Assembly.LoadFrom is tried.
            if (!File.Exists(dll))
            {
                throw new FileNotFoundException(dll);
            }
            try
            {
                eval.RegisterAssembly(new[] { Assembly.LoadFrom(dll) });
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Every loader message is logged on its own line before the exception is rethrown
                // unchanged.
                _log.Warn("加载程序集出错\n" + ex.LoaderExceptions.Select(x => x.Message).JoinToString("\r\n"), ex);
                throw;
            }
        }

        public static void RegisterNamespace(this EvalContext eval, string @namespace, string dll)
        {
            try
            {
                // Assembly.Load takes an assembly name, not a file path, unlike RegisterAssembly
                // above.
                eval.RegisterNamespace(Assembly.Load(dll), @namespace);
            }
            catch (ReflectionTypeLoadException ex)
            {
                _log.Warn("加载程序集出错\n" + ex.LoaderExceptions.Select(x => x.Message).JoinToString("\r\n"), ex);
                throw;
            }
        }

        public static void RegisterType(this EvalContext eval, string type_str)
        {
            // Type.GetType needs an assembly-qualified name for types outside mscorlib and the
            // calling assembly, and it returns null when nothing matches.
            eval.RegisterType(Type.GetType(type_str));
        }


        public static string GetTemplateId(string actionId)
        {
            var item = GetActionById(actionId);
            if (item == null)
            {
                return "";
            }
            // TemplateId wins over SharedActionId. Only null falls through, so an empty TemplateId
            // is returned as it is.
            return item.TemplateId ?? item.SharedActionId ?? "";
        }

        public async static Task VoteAction(string actionId, bool isTemplateID = false)
        {
            // With isTemplateID the given value is used directly; otherwise it is resolved through
            // GetTemplateId, which gives "" for an unknown action.
            string id = isTemplateID ? actionId : GetTemplateId(actionId);
            var type = typeof(ActionEditMgr);
            // Picks, by reflection, the first instance method of ActionEditMgr that returns Task
            // and takes one parameter, then calls it with an item carrying only the template id.
            // First throws if no such method exists.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(x => x.ReturnType == typeof(Task)).Where(x => x.GetParameters().Length == 1).First();
            var voteItem = new ActionItem { TemplateId = id };
            await (Task)method.Invoke(ActionEditMgr, new[] { voteItem });
        }

        public static async Task<bool> WaitClipboardChange(int oldnum, int maxMs = 50)
        {
            DateTime start = DateTime.Now;
            // Checks every 5 ms until the sequence number rises above oldnum. With the default of
            // 50 ms that is about ten checks before false is returned.
            while ((DateTime.Now - start).TotalMilliseconds < maxMs)
            {
                await Task.Delay(5);
                if (AppState.ClipboardSequenceNumber > oldnum) //剪贴板已经变化
                {
                    return true;
                }
            }
            return false;
        }

        public async static Task<bool> AnalogCopy(int maxMs = 50)
        {
            // The number is read before Ctrl+C is sent, so a change caused by the keystroke is
            // seen as an increase.
            var oldnum = AppState.ClipboardSequenceNumber;
            Prilalio.Utils.KeyboardHelper.CtrlC();
            return await WaitClipboardChange(oldnum, maxMs);
        }

        public static string QuickerStepDtoAccess(int op, string data = "")
        {
            var format = QuickerFormats.QuickerActionSteps;

            // Op 1 reads step JSON from the clipboard and throws if the format is absent; op 2
            // writes data and rejects null or empty. Every other path, including a successful
            // write, returns an empty string.
            switch (op)
            {
                case 1:
                    if (!Clipboard.ContainsData(format))
                    {
                        throw new InvalidOperationException("剪贴板中不含有 " + format + " 格式的内容");
                    }
                    return (string)Clipboard.GetData(format);
                case 2:
                    if (string.IsNullOrEmpty(data))
                    {
                        // The single string argument of ArgumentNullException is its parameter
                        // name, so the text is stored there and not used as the message.
                        throw new ArgumentNullException("data 不能为空");
                    }
                    Clipboard.SetData(format, data);
                    break;
            }
            return string.Empty;
        }

        /// <summary>
        ///     确保在指定版本或者以上
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <exception cref="Exception"></exception>
        public static void EnsureVersion(string min, string max = null)
        {
            if (!CheckVersion(min, max))
            {
                throw new Exception("请更新quicker到 " + min + " 以上版本后运行此动作");
            }
        }

        /// <summary>
        ///     检查是否在指定版本范围内
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public static bool CheckVersion(string min, string max = null)
        {
            // Version.Parse throws on malformed text. Parts left out of min are -1, so a min of
            // "1.5" accepts 1.5.0.0. Outside the host the current version is 0.0, which fails any
            // higher minimum.
            var ver = GetCurrentQuickerVersion();
            var minVersion = Version.Parse(min);
            if (max != null)
            {
                var maxVersion = Version.Parse(max);
                // Parts the maximum leaves out count as 0, so 1.5.0.0 passes a maximum of "1.5".
                maxVersion = new Version(maxVersion.Major, maxVersion.Minor, Math.Max(maxVersion.Build, 0), Math.Max(maxVersion.Revision, 0));
                return minVersion <= ver && ver <= maxVersion;
            }
            else
            {
                return minVersion <= ver;
            }
        }

        public static Version GetCurrentQuickerVersion()
        {
            // The version comes from the loaded assembly named "Quicker". It is 0.0 when no such
            // assembly is loaded.
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "Quicker")?.GetName().Version ?? new Version(0, 0);
        }

        public static string GetRunningActionsInfo()
        {
            return AppState.AppServer.GetRunningActionsInfo();
        }

        public static string GetFeedbackUrl(IActionContext context)
        {
            // The template id of the running action is appended to a fixed new-topic address. For
            // an unknown action the id part is empty.
            var id = GetTemplateId(context.ActionId);
            var url = "https://getquicker.net/Common/Topics/New?objectType=SharedAction&objectId=" + id;
            return url;
        }

        public static string GetFeedbackInfo(object data, IActionContext context, string version)
        {
            var ver = GetCurrentQuickerVersion().ToString();
            var action = GetActionById(context.ActionId);
            //正文
            StringBuilder body = new StringBuilder();
            // An exception contributes its full ToString under a summary heading. Any other
            // non-null value contributes its type and indented JSON on one line, because Append
            // adds no line breaks. Null leaves the body empty.
            if (data is Exception ex)
            {
                body.AppendLine("摘要:");
                body.AppendLine(ex.ToString());
            }
            else if (data != null)
            {
                body.Append($"类型：{data.GetType()}");
                body.Append("数据：" + data.ToJson(true, false));
            }
            var msg = body.ToString();

            //附加信息
            body = new StringBuilder();
            // The header lists the host version, the action revision, the title and the caller's
            // version, followed by a 20-dash rule and then the body built above.
            body.AppendLine("Quicker版本:" + ver);
            body.AppendLine($"动作版本号:{action?.TemplateRevision}");
            body.AppendLine("动作名称:" + action?.Title);
            body.AppendLine("内部版本:" + version);
            body.AppendLine(new string('-', 20));
            body.AppendLine(msg);
            return body.ToString();
        }
        #endregion
        #region Action内操作
        /// <summary>
        ///     执行上次运行过的动作
        /// </summary>
        public static void RunLastUsedAction()
        {
            AppState.AppServer.RunLastAction(ActionTrigger.SelfAction);
        }

        /// <summary>
        ///     运行指定动作,并记录调用记录
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cmds"></param>
        public static void RunActionAndRecord(string id, string cmds)
        {
            // The run is started and not awaited, so the call is recorded right after the start,
            // not after the action finishes.
            QuickerHost.Actions.RunAsync(id, cmds);
            try
            {
                RecordAction(id, cmds);
            }
            catch //忽略一切错误
            {
            }
        }

        /// <summary>
        /// 记录动作执行
        /// </summary>
        /// <param name="id"></param>
        /// <param name="param"></param>
        public static void RecordAction(string id, string param)
        {
            // Outside the host RecentActionMgr is null and this throws. RunActionAndRecord
            // swallows that error.
            RecentActionMgr.RecordLastAction(id, param);
        }

        /// <summary>
        ///         运行动作
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cmds"></param>
        public static void RunAction(string id, string cmds, bool wait)
        {
            // With wait, GetResult blocks the calling thread until the run finishes and rethrows
            // any exception from it.
            var task = QuickerHost.Actions.RunAsync(id, cmds, wait);
            if (wait)
            {
                task.GetAwaiter().GetResult();
            }
        }

        public static void RunAction(string actionId, string param = "")
        {
            if (CheckIsInQuicker())
            {
                RunActionAndRecord(actionId, param);
            }
            else
            {
                // Outside the host a run-action URI built from the id and param is opened through
                // the shell. The "?" is added even when param is empty.
                CommonUtil.TryOpenFileOrUrl($"quicker:runaction:{actionId}?" + param, "");
            }
        }

        public static void DebugAction(string id, string cmds, bool wait)
        {
            AppState.AppServer.ExecuteActionByIdOrName(id, null, true, wait, true, cmds);
        }

        public static void EditAction(string id)
        {
            AppState.AppServer.EditActionById(id);
        }

        public static void CreateOrEditGlobalSubprogram(SubProgram sub)
        {
            ActionEditMgr.CreateOrEditGlobalSubProgram(sub);
        }

        public static void ShareSubprogram(SubProgram sub, Window owner, bool isGlobal)
        {
            ActionEditMgr.ShareSubProgram(sub, owner, isGlobal);
        }

        /// <summary>
        ///     分享指定动作
        /// </summary>
        /// <param name="id"></param>
        public static void UpdateAction(string id)
        {
            // Despite its name, this overload opens the share flow for the action with a null
            // owner; it takes no change log.
            var (action, profile) = AppState.DataService.GetActionById(id);
            ActionEditMgr.ShareAction(action, profile, null);
        }

        public static void CreateActionMenus(ContextMenu menu, string actionId, Window owner, bool showDelete = false)
        {
            var (action, profile) = AppState.DataService.GetActionById(actionId);
            ActionEditMgr.BuildMenuForActionButton(menu, action, profile, 0, 0, owner, ActionTrigger.Unknown, showDelete);
        }

        public static List<Control> GetActionMenus(string actionId, bool showDelete = false)
        {
            var menu = new ContextMenu();
            var (action, profile) = AppState.DataService.GetActionById(actionId);
            // The main window is used as owner.
            ActionEditMgr.BuildMenuForActionButton(menu, action, profile, 0, 0, GetMainWindow(), ActionTrigger.Unknown, showDelete);
            // The controls are copied out and the temporary menu is then cleared, which detaches
            // them. A WPF item can belong to only one ItemsControl, so this lets the caller add
            // them to another menu.
            var items = menu.Items.OfType<Control>().ToList();
            menu.Items.Clear();
            return items;
        }

        public static void SaveAction()
        {
            // Runs on the UI thread and throws unless the foreground window is an action designer.
            // Saving is done by clicking its save button.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (!(WindowHelper.GetWindow<ActionDesignerWindow>(WindowHelper.GetForeGroundWindow()) is ActionDesignerWindow window))
                {
                    throw new InvalidOperationException("Not ActionDesignerWindow");
                }

                UIHelper.TriggerClick(window.FindName("BtnSave") as Button);
            });
        }

        /// <summary>
        ///     删除动作
        /// </summary>
        /// <param name="id"></param>
        public static async Task<bool> DeleteAction(string id)
        {
            var (action, profile) = AppState.DataService.GetActionById(id);
            return await ActionEditMgr.DeleteAction(profile, action, true);
        }

        /// <summary>
        ///     删除动作
        /// </summary>
        /// <param name="ids"></param>
        public static async Task<bool> DeleteAction(IEnumerable<string> ids)
        {
            // Null means no deletion has happened yet, so an empty ids list returns false.
            bool? result = null;
            foreach (var id in ids)
            {
                var (action, profile) = AppState.DataService.GetActionById(id);
                // Items are deleted without the confirmation flag used for a single delete. The
                // result is true only when there was a deletion and every deletion succeeded.
                result = await ActionEditMgr.DeleteAction(profile, action, false) && result != false;
            }
            return result == true;
        }

        /// <summary>
        ///     分享动作
        /// </summary>
        /// <param name="id"></param>
        public static void ShareAction(string  id, Window owner)
        {
            var (action, profile) = AppState.DataService.GetActionById(id);
            // The share call is skipped when ActionEditMgr is null, but the lookup above still
            // runs.
            ActionEditMgr?.ShareAction(action, profile, owner);
        }

        public static PopupWindow GetMainWindow()
        {
            // Throws ArgumentNullException when the main window handle does not resolve to a
            // PopupWindow.
            return WindowHelper.GetWindow(AppState.MainWinHandle) as PopupWindow ?? throw new ArgumentNullException();
        }

        public static void ShowTrayMenu()
        {
            // The tray menu resource is opened at the mouse position instead of at the tray icon.
            var menu = (ContextMenu)GetMainWindow().FindResource("NotifierContextMenu");
            menu.Placement = PlacementMode.Mouse;
            menu.IsOpen = true;
        }

        public static object RunExpression(IActionContext _context, EvalContext _eval, string code, bool onUithread, bool use_args = false)
        {
            if (use_args)
            {
                // ParseArgs is waited on synchronously. When it handled a vote request, the
                // expression is not run and null is returned.
                var result = ParseArgs(_context).GetAwaiter().GetResult();
                if (result == true)
                {
                    return null;
                }
            }
            // After the "$=" prefix is removed, each "{name}" placeholder for a context variable
            // is replaced by the bare name. Example: "$={count} + 1" becomes "count + 1".
            code = code.TrimStart("$=", StringComparison.Ordinal);
            foreach (var key in _context.GetVariables().Keys)
            {
                code = code.Replace($"{{{key}}}", key);
            }
            // With onUithread the expression runs through the dispatcher and the calling thread
            // waits for the result.
            if (onUithread)
            {
                return System.Windows.Application.Current.Dispatcher.Invoke(() => RunExp(_context, _eval, code));
            }
            else
            {
                return RunExp(_context, _eval, code);
            }
        }

        internal async static Task<bool> ParseArgs(IActionContext context)
        {
            var root = context.GetRootContext();
            string id = root.ActionId;

            // Only the exact value "quicker vote" of the root's "quicker_in_param" counts; it
            // triggers a vote for the root action. A non-string value makes the cast throw.
            if ((string)root.GetVarValue("quicker_in_param") == "quicker vote")
            {
                await VoteAction(id);
            }
            else
            {
                return false;
            }
            return true;
        }

        static object RunExp(IActionContext _context, EvalContext _eval, string code)
        {
            // Throws InvalidCastException when the context is not an ActionExecuteContext.
            var ec = (ActionExecuteContext)_context;

            // _context and _eval are registered for this run only and removed afterwards, even
            // when Execute throws, so the shared EvalContext does not keep them.
            _eval.RegisterLocalVariable("_context", _context);
            _eval.RegisterLocalVariable("_eval", _eval);

            try
            {
                // The root's CustomData is passed to Execute together with the code.
                return _eval.Execute(code, ec.CustomData);
            }
            finally
            {
                _eval.UnregisterLocalVariable("_context", "_eval");
            }
        }

        public static void ShowToolMenu()
        {
            var popupMenu = new ContextMenu();
            // A 1x1 transparent, topmost window that does not take focus exists only to host the
            // popup menu, and it is closed when the menu closes.
            var win = new Window
            {
                ShowInTaskbar = false,
                ContextMenu = popupMenu,
                ShowActivated = false,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Width = 1,
                Height = 1,
                Topmost = true,
            };

            var menu = (ContextMenu)GetMainWindow().FindName("MainContextMenu1");

            // Finds the top-level item whose header is "工具". First throws if it is missing.
            MenuItem toolsItem = menu.Items.Cast<MenuItem>().First(x => (string)x.Header == "工具");
            var allMenuItems = toolsItem.Items.Cast<MenuItem>().ToList();
            // Each item is removed from the tools submenu before it is added to the popup, because
            // a WPF item can have only one parent. The Closed handler moves them back in the same
            // order.
            allMenuItems.ForEach(item =>
            {
                toolsItem.Items.Remove(item);
                popupMenu.Items.Add(item);
            });

            win.Show();
            popupMenu.IsOpen = true;

            popupMenu.Closed += (s, e) =>
            {
                allMenuItems.ForEach(item =>
                {
                    popupMenu.Items.Remove(item);
                    toolsItem.Items.Add(item);
                });
                win.Close();
            };
        }

        public static void ShowIcon(string icon)
        {
            // Opens a fixed 200x200 window at 400,250 that shows the icon at 128x128, which is
            // useful for previewing an icon string.
            var win = new Window
            {
                Left = 400,
                Top = 250,
                Height = 200,
                Width = 200,
                MinWidth = 200,
                MinHeight = 200,
                ShowInTaskbar = false,
            };
            var panel = new StackPanel();
            var iconControl = new IconControl()
            {
                Icon = icon,
                Width = 128,
                Height = 128
            };
            panel.Children.Add(iconControl);
            win.Content = panel;
            win.Show();
        }

        public static void MultiGetSetVaiable(IActionContext context, Dictionary<string, object> dict, string op, List<string> mapList)
        {
            Action<string, string> action;
            // "get" copies dictionary values into action variables and skips keys the dictionary
            // lacks. "set" copies variable values into the dictionary and skips null values. Any
            // other op does nothing.
            switch (op)
            {
                case "get":
                    {
                        action = (dkey, vkey) =>
                        {
                            if (dict.ContainsKey(dkey))
                            {
                                context.SetVarValue(vkey, dict[dkey]);
                            }
                        };
                    }
                    break;
                case "set":
                    {
                        action = (dkey, vkey) =>
                        {
                            var value = context.TryGetValue(vkey, null);
                            if (value != null)
                            {
                                dict[dkey] = value;
                            }
                        };
                    }
                    break;
                default:
                    return;
            }
            if (mapList.Count == 0)
            {
                // An empty map list maps every dictionary key to a variable of the same name.
                // ToList takes a snapshot, so "set" can write to dict while this loop runs.
                mapList = dict.Keys.ToList();
            }

            foreach (var map in mapList)
            {
                string dkey, vkey;
                // "a:{b}" maps dictionary key a to variable b, and "{a}" maps a to a. Braces are
                // trimmed only from the variable part when a colon is present.
                if (map.Contains(':'))
                {
                    var splits = map.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    dkey = splits[0];
                    vkey = splits[1].Trim('{', '}');
                }
                else
                {
                    dkey = vkey = map.Trim('{', '}');
                }
                action.Invoke(dkey, vkey);
            }
        }

        /// <summary>
        ///      批量根据代码生成变量
        /// </summary>
        /// <param name="codes"></param>
        /// <returns></returns>
        public static IEnumerable<ActionVariable> GenerateVars(IEnumerable<string> codes)
        {
            // A lazy iterator. Lines that fail to parse are dropped silently through
            // TryGenerateVar.
            foreach (var line in codes)
            {
                var variable = TryGenerateVar(line);
                if (variable != null)
                {
                    yield return variable;
                }
            }
        }

        /// <summary>
        ///     尝试根据代码生成变量
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static ActionVariable TryGenerateVar(string text)
        {
            // Any exception, including the naming error from GenerateVar, becomes null.
            try
            {
                return GenerateVar(text);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        ///      根据代码生成变量
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static ActionVariable GenerateVar(string text)
        {
            text = text.Trim();
            // Splits on runs of whitespace, so consecutive spaces between words produce no empty
            // tokens.
            var words = Regex.Split(text, "\\s+");
            var type = VarType.String;
            string key;
            var offset = 0;
            // A single word is the name of a String variable. Otherwise the first word is checked
            // against the type keywords; "string" keeps String but still uses up the word, and an
            // unknown first word is read as the name, with the remaining words treated as flags.
            if (words.Length == 1)
            {
                key = words[0];
            }
            else
            {
                var typestr = words[0];
                offset = 1;
                switch (typestr)
                {
                    case "int":
                        type = VarType.Int;
                        break;
                    case "double":
                        type = VarType.Number;
                        break;
                    case "bool":
                        type = VarType.Boolean;
                        break;
                    case "list":
                        type = VarType.List;
                        break;
                    case "dict":
                        type = VarType.Dictionary;
                        break;
                    case "time":
                        type = VarType.DateTime;
                        break;
                    case "image":
                        type = VarType.Image;
                        break;
                    case "object":
                    case "any":
                        type = VarType.Any;
                        break;
                    case "string":
                        break;
                    default:
                        offset = 0;
                        break;
                }
                // Example: "int count -o" gives Int, key "count" and output. "count -i -s" gives
                // String, key "count", and marks it as input and saved state.
                key = words[offset];
                offset++;
            }
            try //检查命名
            {
                // The name is checked by running a declaration of it in the default evaluation
                // context. Any failure becomes an ArgumentException that names the variable.
                EvalManager.DefaultContext.Execute($"int {key}");
            }
            catch
            {
                throw new ArgumentException("不符合命名规范, 变量名：" + key);
            }
            var variable = new ActionVariable
            {
                Key = key,
                Type = type
            };
            for (int i = offset; i < words.Length; i++)
            {
                var attr = words[i];
                // Unknown flags are ignored, and repeating a flag has no further effect.
                switch (attr)
                {
                    case "-o":
                    case "-output":
                        variable.IsOutput = true;
                        break;
                    case "-i":
                    case "-input":
                        variable.IsInput = true;
                        break;
                    case "-s":
                    case "-state":
                        variable.SaveState = true;
                        break;
                }
            }
            return variable;
        }

        /// <summary>
        /// 复制生成的变量到编辑界面
        /// </summary>
        /// <param name="codes"></param>
        public static void 生成变量(List<string> codes)
        {
            // Blank lines are filtered out, but GenerateVar throws on the first invalid line, so
            // then nothing is copied and no success toast is shown.
            CopyVars(codes.Where(x => !string.IsNullOrWhiteSpace(x)).Select(GenerateVar).ToList());
            AppHelper.ShowSuccess("变量已写入剪贴板，请在编辑界面中粘贴");
        }


        /// <summary>
        ///     分析步骤数据，返回一个摘要
        /// </summary>
        /// <param name="stepsData">步骤数据json字符串</param>
        /// <returns></returns>
        public static string GetStepsSummary(string stepsData)
        {
            return QuickerActionStepsPresentation.Analyze(stepsData).PreviewText;
        }

        /// <summary>
        ///    生成选中变量的赋值代码
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetSelectedVarAssignment()
        {
            // GetSelectedVars never returns null, so an empty selection yields no lines.
            var vars = GetSelectedVars();
            foreach (var variable in vars)
            {
                var key = variable.Key;
                var type = "object";
                switch (variable.Type)
                {
                    case VarType.String:
                        type = "string"; break;
                    case VarType.Number:
                        type = "double"; break;
                    case VarType.Boolean:
                        type = "bool"; break;
                    case VarType.Image:
                        type = "System.Drawing.Image"; break;
                    case VarType.List:
                        type = "List<string>"; break;
                    case VarType.DateTime:
                        type = "DateTime"; break;
                    case VarType.Dictionary:
                        type = "Dictionary<string,object>"; break;
                    case VarType.Int:
                        type = "int"; break;
                    case VarType.DataTable:
                        type = "DataTable"; break;
                    case VarType.Any:
                        type = "object"; break;
                }
                // Example: an Int variable n gives: var n = (int)_context.GetVarValue("n"); Types
                // not matched above keep "object".
                var code = $"var {key} = ({type})_context.GetVarValue(\"{key}\");";
                yield return code;
            }
        }


        public static object CreateIconControl(string icon, int size = 0)
        {
            // A null or empty icon yields null, not an empty control.
            if (string.IsNullOrEmpty(icon))
            {
                return null;
            }

            // A positive size sets both width and height. Zero or a negative size leaves the
            // control's default size.
            if (size > 0)
            {
                return new IconControl() { Icon = icon, Width = size, Height = size };
            }

            return new IconControl() { Icon = icon };
        }

        public static void ShowInformation(string info)
        {
            AppHelper.ShowInformation(info, false, null);
        }
        public static void ShowError(string error)
        {
            AppHelper.ShowError(error, true);
        }
        public static void ShowWarning(string warn)
        {
            AppHelper.ShowWarning(warn, false);
        }
        public static void ShowSuccess(string info)
        {
            AppHelper.ShowSuccess(info);
        }
        public static string AuthenticateTOtp(string key)
        {
            return Prilalio.Utils.Authenticator.TOtp(key);
        }
        #endregion
    }
}
