/*
 * Gives typed access to the host's action execute context, whose type is found by name at run
 * time. Property reads and method calls go through the reflection-based base wrapper, using member
 * names as strings. A wrapper either holds a context passed in or, for Default, creates a new one
 * from a blank action and target. The nested wrapper does the same for the point target info
 * object. Stored procedure calls go through the IActionContext interface instead, and cloud state
 * uses CloudStateHelper directly without touching the wrapped object.
 */
using Prilalio.Utils;
using Prilalio.Utils.Extension;
using Quicker.Common;
using Quicker.Public.Entities;
using Quicker.Public.Interfaces;
using System;
using System.Drawing;
using System.Threading.Tasks;
using static Quicker.Domain.AppState;


namespace TalbeTor
{

    public class ActionExecuteContextWrapper : RefelectionSimpleObjectWrapper
    {
        /// <summary>
        /// Type.GetType returns null if no type can be loaded under this name.
        /// </summary>
        public static readonly Type Type_ActionExecuteContext = System.Type.GetType("Quicker.Domain.Actions.ActionExecuteContext, Quicker");
        /// <summary>
        /// Static initializers run in declaration order, so the type lookup above is done before
        /// Default is built; this field has to stay after it.
        /// </summary>
        public static ActionExecuteContextWrapper Default = new ActionExecuteContextWrapper();

        /// <summary>
        /// Null when the wrapped object does not implement IActionContext; in that case the RunSp
        /// methods throw.
        /// </summary>
        private IActionContext Context => this._theObj as IActionContext;
        public class PointTargetInfoWrapper : RefelectionSimpleObjectWrapper
        {
            public static readonly Type Type_PointTargetInfo = System.Type.GetType("Quicker.Utilities.UI.PointTargetInfo, Quicker");
            protected override Type GetObjectType()
            {
                return Type_PointTargetInfo;
            }
            public PointTargetInfoWrapper()
            {
                this.Construct();
            }
            public PointTargetInfoWrapper(object targetInfo)
            {
                this.Construct(targetInfo);
            }
            public Point Point
            {
                get
                {
                    // Each getter here reads the named property and unboxes it, so the stored
                    // value must be exactly that type. For example, a boxed int read through Pid
                    // throws InvalidCastException.
                    return (Point)this.GetProperty("Point");
                }
            }
            public IntPtr HWnd
            {
                get
                {
                    return (IntPtr)this.GetProperty("HWnd");
                }
            }
            public UInt32 Pid
            {
                get
                {
                    return (UInt32)this.GetProperty("Pid");
                }
            }
            public String Exe
            {
                get
                {
                    return (String)this.GetProperty("Exe");
                }
            }
            public Boolean IsOnQuicker
            {
                get
                {
                    return (Boolean)this.GetProperty("IsOnQuicker");
                }
            }
            public Boolean IsOnMainWindow
            {
                get
                {
                    return (Boolean)this.GetProperty("IsOnMainWindow");
                }
            }
            public Boolean IsOnImageViewer
            {
                get
                {
                    return (Boolean)this.GetProperty("IsOnImageViewer");
                }
            }
            public Boolean IsOnNonPopupWindow
            {
                get
                {
                    return (Boolean)this.GetProperty("IsOnNonPopupWindow");
                }
            }
            public Boolean IsInBlackList
            {
                get
                {
                    return (Boolean)this.GetProperty("IsInBlackList");
                }
            }
            public Boolean IsDisabledFullScreenWindow
            {
                get
                {
                    return (Boolean)this.GetProperty("IsDisabledFullScreenWindow");
                }
            }
            public Boolean IsFullscreenWindow
            {
                get
                {
                    return (Boolean)this.GetProperty("IsFullscreenWindow");
                }
            }

        }
        protected override Type GetObjectType()
        {
            // Uses the actual type of the wrapped object when one is held, and falls back to the
            // type looked up by name only when nothing is wrapped.
            return this._theObj?.GetType() ?? ActionExecuteContextWrapper.Type_ActionExecuteContext;
        }
        public IActionContext GetRootContext()
        {
            return (IActionContext)this.CallMethod(null, "GetRootContext");
        }


        public Task<System.Collections.Generic.IDictionary<string, object>> RunSpAsync(string spName, object obj)
        {
            // ToParamDict passes an existing string-to-object dictionary through unchanged and
            // turns other objects into property dictionaries, so new { a = 1 } becomes a=1. A null
            // argument stays null rather than becoming empty.
            return this.Context.RunSpAsync(spName, obj?.ToParamDict());
        }

        public System.Collections.Generic.IDictionary<string, object> RunSp(string spName, object obj)
        {
            return this.Context.RunSp(spName, obj?.ToParamDict());
        }

        public object EvalExpression(string expression, bool onUiThread = false)
        {
            return this.CallMethod(new object[]
            {
                expression,
                onUiThread
            }, "EvalExpression");
        }

        public void WriteState(string key, string value)
        {
            // CallMethod takes the arguments first and the method name second; the arguments reach
            // the named method in this order.
            this.CallMethod(new object[]{
                key,
                value
            }, "WriteState");
        }
        public void DeleteState(string key)
        {
            // Deletion is a write of the *NULL* marker string, not a separate call.
            this.WriteState(key, "*NULL*");
        }
        public string ReadState(string key, string defaultValue = null)
        {
            // When CommonUtil.TryInvoke gives null, including for a stored null, defaultValue is
            // returned.
            return CommonUtil.TryInvoke(() => (string)this.CallMethod(new object[]
            {
                key,
                defaultValue
            }, "ReadState")) ?? defaultValue;
        }

        public async Task<string> ReadCloudState(string key, string defaultValue = null)
        {
            var result = await CloudStateHelper.ReadTextAsync(key, 2.5);
            return result ?? defaultValue;
        }
        /// <summary>
        /// Being async void, this cannot be awaited, and it returns to the caller before the save
        /// completes.
        /// </summary>
        public async void WriteCloudState(string key, string value)
        {
            await CloudStateHelper.SaveTextAsync(key, value, 2.5);
        }

        public void WriteCache(string key, object value, int maxKeepSeconds)
        {
            this.CallMethod(new object[]{
                key,
                value,
                maxKeepSeconds
            }, "WriteCache");
        }

        public T ReadCache<T>(string key, T defaultValue)
        {
            // The result is cast to T, so a stored value of another type throws
            // InvalidCastException.
            return (T)this.CallMethod(new object[]{
                key,
                defaultValue
            }, "ReadCache");
        }


        public object RemoveCache(string key)
        {
            return this.CallMethod(new object[]{
                key
            }, "RemoveCache");
        }

        public void ClearCache()
        {
            this.CallMethod(new object[0], "ClearCache");
        }

        protected ActionExecuteContextWrapper()
        {
            // Builds a fresh context from a new ActionItem and PointTargetInfo, AppServer from the
            // static AppState import, and fixed values for the remaining arguments.
            _theObj = this.CreateIstance(new object[]
            {
                new ActionItem(), new global::Quicker.Utilities.UI.PointTargetInfo(), AppServer, false, 0, null,null
            });
        }

        public ActionExecuteContextWrapper(IActionContext context)
        {
            // Rejects null at once, so later reflection calls never run against an empty wrapper.
            _theObj = context ?? throw new ArgumentNullException(nameof(context));
        }
        public PointTargetInfoWrapper TargetInfo
        {
            get
            {
                // Builds a new nested wrapper on every read, so each use costs another reflection
                // call; GetTargetHWnd reads HWnd through it.
                return new PointTargetInfoWrapper(this.GetProperty("TargetInfo"));
            }
        }

        public int Id
        {
            get
            {
                return (int)this.GetProperty("Id");
            }
        }

        public bool IsRootContext
        {
            get
            {
                return (bool)this.GetProperty("IsRootContext");
            }
        }

        public string ActionId
        {
            get
            {
                return (string)this.GetProperty("ActionId");
            }
        }
        /// <summary>
        /// 动作标题
        /// </summary>
        public string ActionTitle
        {
            get
            {
                return (string)this.GetProperty("ActionTitle");
            }
        }
        public ActionExtraContextData ExtraData
        {
            get
            {
                return (ActionExtraContextData)this.GetProperty("ExtraData");
            }
        }

        public object GetEvalContext()
        {
            return this.CallMethod(null, "GetEvalContext");
        }


        public string ReturnResult
        {
            get
            {
                return (string)this.GetProperty("ReturnResult");
            }
        }

        public IntPtr GetTargetHWnd()
        {
            return this.TargetInfo.HWnd;
        }
    }

}
