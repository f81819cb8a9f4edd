/*
 * Builds an action snapshot from a context by reading members through reflection, so contexts that
 * lack trigger or window members still yield a result. TryCreate takes missing ids and titles from
 * the root context, reads ActionTrigger and passes it to MapTriggerChannel and IsAutoRunTrigger,
 * then looks for a window handle in two places. Trigger mapping first tries the enum or string
 * name against three name sets and only then falls back to the numeric value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Quicker.Public.Interfaces;

namespace Quicker.PluginSdk.Host
{
    public static class QuickerActionSnapshotFactory
    {
        /// <summary>
        /// All three sets compare case-insensitively, so "hotkey" matches "Hotkey". They are
        /// checked in the order Mouse, Keyboard, Other, so a name placed in more than one set
        /// resolves to the first.
        /// </summary>
        private static readonly HashSet<string> MouseTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Panel", "FloatButton", "FloatPanel", "DashboardWindow", "CircleMenu", "Gesture", "OtherMouse",
            "ContextMenu", "LeftButtonPlus", "ScrollOnButton", "AdvancedMouseAction", "Association",
            "BrowserContextMenu", "WebpageButton", "QuickScreenShot",
        };

        private static readonly HashSet<string> KeyboardTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TriggerKey", "SearchWindow", "Hotkey", "HotkeyWatcher", "PowerKeys", "TextCommand",
            "SearchInput", "SearchCallback", "SearchContextMenu",
        };

        private static readonly HashSet<string> OtherTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NA", "ActionEditor", "App", "Extern", "AutoRun", "EventTrigger",
        };

        /// <summary>
        /// Returns null only for a null context.
        /// </summary>
        public static QuickerActionSnapshot TryCreate(IActionContext context)
        {
            if (context == null)
            {
                return null;
            }

            IActionContext root;
            try
            {
                // A null root and a failing GetRootContext both fall back to the context itself,
                // so root is never null below.
                root = context.GetRootContext() ?? context;
            }
            catch
            {
                root = context;
            }

            // Prefers the context's own id and title and takes an empty one from the root; for
            // example, a sub-context with an empty ActionId reports its root action's id.
            var actionId = string.IsNullOrEmpty(context.ActionId) ? root.ActionId : context.ActionId;
            var actionTitle = string.IsNullOrEmpty(context.ActionTitle) ? root.ActionTitle : context.ActionTitle;

            // 仅当上下文确实暴露 ActionTrigger（即 IExecuteContext 实现）时才尝试枚举触发通道。
            // 普通 triggerBase 上下文仍通过 IActionContext 接口调用，这里不会因为缺失而抛错。
            var triggerSource = ResolveExecuteLike(context) ?? ResolveExecuteLike(root) ?? root;
            // triggerSource is the context if its type exposes ActionTrigger, else the root if the
            // root's type does, else the root anyway.
            var trigger = HostReflection.GetMemberValue(triggerSource, "ActionTrigger");
            var channel = MapTriggerChannel(trigger);
            var isAutoRun = IsAutoRunTrigger(trigger);

            long handle = 0;
            // The handle from TargetInfo.HWnd wins. ActiveWindowHwnd is read only when that gives
            // 0, which includes the case where TargetInfo is missing.
            var targetInfo = HostReflection.GetMemberValue(triggerSource, "TargetInfo");
            if (targetInfo != null)
            {
                handle = ToInt64Handle(HostReflection.GetMemberValue(targetInfo, "HWnd"));
            }

            if (handle == 0)
            {
                handle = ToInt64Handle(HostReflection.GetMemberValue(triggerSource, "ActiveWindowHwnd"));
            }

            string instanceId = null;
            try
            {
                // An Id of 0 counts as no instance and leaves instanceId null; any exception while
                // reading Id does the same.
                if (context.Id != 0)
                {
                    instanceId = context.Id.ToString();
                }
            }
            catch
            {
                // best-effort
            }

            return new QuickerActionSnapshot(
                actionId,
                actionTitle,
                instanceId,
                handle,
                channel,
                isAutoRun,
                context.IsRootContext);
        }

        /// <summary>
        /// Returns Unknown for null. An enum value named "Hotkey" maps to Keyboard by name whatever
        /// its number. A plain int 2 has the name "2", matches no set, and maps to Keyboard through
        /// the numeric table.
        /// </summary>
        public static QuickerTriggerChannel MapTriggerChannel(object trigger)
        {
            if (trigger == null)
            {
                return QuickerTriggerChannel.Unknown;
            }

            // For enums the declared name is used. A value with no declared name, such as a
            // combined or out-of-range value, falls back to ToString.
            var name = trigger is Enum ? Enum.GetName(trigger.GetType(), trigger) ?? trigger.ToString() : trigger.ToString();
            if (!string.IsNullOrEmpty(name))
            {
                if (MouseTriggers.Contains(name))
                {
                    return QuickerTriggerChannel.Mouse;
                }

                if (KeyboardTriggers.Contains(name))
                {
                    return QuickerTriggerChannel.Keyboard;
                }

                if (OtherTriggers.Contains(name))
                {
                    return QuickerTriggerChannel.Other;
                }
            }

            // 名称匹配失败时再退回到按数值映射（与 TriggerType 枚举定义保持一致）。
            if (TryGetInt(trigger, out var value))
            {
                // Strings that parse as integers also reach this table; for example, "3" maps to
                // Mouse.
                return MapTriggerChannelByInt(value);
            }

            // Values that are neither a known name nor convertible to int end here; for example,
            // the string "abc".
            return QuickerTriggerChannel.Unknown;
        }

        /// <summary>
        /// Numbers outside the listed cases, negatives included, map to Unknown.
        /// </summary>
        private static QuickerTriggerChannel MapTriggerChannelByInt(int value)
        {
            switch (value)
            {
                case 1:
                case 3:
                case 4:
                case 5:
                case 7:
                case 9:
                case 10:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 25:
                case 26:
                case 29:
                    return QuickerTriggerChannel.Mouse;

                case 2:
                case 8:
                case 11:
                case 12:
                case 13:
                case 22:
                case 23:
                case 24:
                case 28:
                    return QuickerTriggerChannel.Keyboard;

                case 0:
                case 6:
                case 14:
                case 15:
                case 16:
                case 27:
                    return QuickerTriggerChannel.Other;

                default:
                    return QuickerTriggerChannel.Unknown;
            }
        }

        /// <summary>
        /// True for the name "AutoRun" in any case, or for a value that converts to 16. Because 16
        /// is also in the Other group of the numeric table, such a trigger reports channel Other.
        /// </summary>
        private static bool IsAutoRunTrigger(object trigger)
        {
            if (trigger == null)
            {
                return false;
            }

            var name = trigger is Enum ? Enum.GetName(trigger.GetType(), trigger) ?? trigger.ToString() : trigger.ToString();
            if (string.Equals(name, "AutoRun", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return TryGetInt(trigger, out var value) && value == 16; // TriggerType.AutoRun
        }

        /// <summary>
        /// Looks only for a public instance property named ActionTrigger on the runtime type. A
        /// field or a non-public member with that name is not detected, and the method then returns
        /// null.
        /// </summary>
        private static object ResolveExecuteLike(IActionContext context)
        {
            // 仅当上下文暴露 ActionTrigger 时认为它是 IExecuteContext 类型；避免对极简上下文抛 MissingMemberException。
            return context.GetType().GetProperty("ActionTrigger", BindingFlags.Public | BindingFlags.Instance) == null
                ? null
                : context;
        }

        /// <summary>
        /// IntPtr, long and int are unpacked directly. Anything else goes through Convert.ToInt64,
        /// and null or a failed conversion gives 0.
        /// </summary>
        private static long ToInt64Handle(object value)
        {
            if (value == null)
            {
                return 0;
            }

            if (value is IntPtr ptr)
            {
                return ptr.ToInt64();
            }

            if (value is long l)
            {
                return l;
            }

            if (value is int i)
            {
                return i;
            }

            try
            {
                return Convert.ToInt64(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Convert.ToInt32 accepts enums, numeric strings and other convertible values. Overflow,
        /// bad formats and non-convertible objects all yield false with result 0.
        /// </summary>
        private static bool TryGetInt(object value, out int result)
        {
            try
            {
                result = Convert.ToInt32(value);
                return true;
            }
            catch
            {
                result = 0;
                return false;
            }
        }
    }
}
