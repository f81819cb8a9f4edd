/*
 * Sends success, warning, error and information messages to static notify methods of a host helper
 * type found by reflection. Each method is bound once to its overload with the fewest parameters
 * whose first parameter is a string. Every later parameter is filled from its declared default or
 * a zero value. A method that could not be bound throws only when its level is used.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// <c>Quicker.Utilities.AppHelper.ShowSuccess/ShowWarning/ShowError</c>
    /// 通过反射转发，不依赖具体 quicker 程序集版本。
    /// 调用时为首个参数之后的参数自动补默认值。
    /// </summary>
    public sealed class ReflectionNotifyService : IQuickerNotifyService
    {
        private static readonly Type AppHelperType = HostReflection.ResolveType(
            "Quicker.Utilities.AppHelper", "Quicker", "Quicker.Utilities");

        private static readonly MethodInfo ShowSuccess = FindShow("ShowSuccess");
        private static readonly MethodInfo ShowWarning = FindShow("ShowWarning");
        private static readonly MethodInfo ShowError = FindShow("ShowError");
        /// <summary>
        /// Information falls back to ShowInfo and then to ShowSuccess, so it shares ShowSuccess
        /// when neither information method exists.
        /// </summary>
        private static readonly MethodInfo ShowInformation = FindShow("ShowInformation") ?? FindShow("ShowInfo") ?? FindShow("ShowSuccess");

        public static IQuickerNotifyService Instance { get; } = new ReflectionNotifyService();

        /// <summary>
        /// True when any one of the three methods is bound, so a single level can still throw while
        /// this reports true.
        /// </summary>
        public bool IsAvailable => AppHelperType != null && (ShowSuccess != null || ShowWarning != null || ShowError != null);

        /// <summary>
        /// Any level other than Success, Warning and Error, including undefined enum values, goes
        /// to Information.
        /// </summary>
        public void Show(NotifyLevel level, string message)
        {
            switch (level)
            {
                case NotifyLevel.Success:
                    Success(message);
                    break;
                case NotifyLevel.Warning:
                    Warning(message);
                    break;
                case NotifyLevel.Error:
                    Error(message);
                    break;
                default:
                    Information(message);
                    break;
            }
        }

        public void Success(string message) => Invoke(ShowSuccess, message);

        public void Warning(string message) => Invoke(ShowWarning, message);

        public void Error(string message) => Invoke(ShowError, message);

        public void Information(string message) => Invoke(ShowInformation ?? ShowSuccess, message);

        private void Invoke(MethodInfo method, string message)
        {
            if (method == null)
            {
                throw new InvalidOperationException("Quicker AppHelper notify API is not available.");
            }

            try
            {
                // A null message is sent as an empty string.
                method.Invoke(null, BuildArgs(method, message ?? string.Empty));
            }
            catch (TargetInvocationException)
            {
                // Exceptions raised inside the host method arrive as TargetInvocationException and
                // are rethrown unchanged. Other reflection failures, such as argument mismatches,
                // are wrapped below with the method name.
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to invoke AppHelper.{method.Name}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Names are matched ordinally. Returns null when the type or any fitting overload is
        /// missing.
        /// </summary>
        private static MethodInfo FindShow(string name)
        {
            if (AppHelperType == null)
            {
                return null;
            }

            // 选首个参数为 string 的 public static 重载中参数数最少的一个。
            return AppHelperType
                .GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => string.Equals(m.Name, name, StringComparison.Ordinal)
                            && m.GetParameters().Length >= 1
                            && m.GetParameters()[0].ParameterType == typeof(string))
                .OrderBy(m => m.GetParameters().Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// For parameters (string, bool, int) with no defaults, the arguments are the message,
        /// false and 0. If the int parameter has a declared default, that default is used instead.
        /// </summary>
        private static object[] BuildArgs(MethodInfo method, string message)
        {
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            args[0] = message;
            for (var i = 1; i < parameters.Length; i++)
            {
                args[i] = ResolveOptionalArg(parameters[i]);
            }

            return args;
        }

        private static object ResolveOptionalArg(ParameterInfo parameter)
        {
            if (parameter.HasDefaultValue)
            {
                var def = parameter.DefaultValue;
                // reflection 给的 DefaultValue 可能是 DBNull.Value，需要单独处理。
                if (def != DBNull.Value)
                {
                    return def;
                }

                // Gives false, a zero-initialised value type, or null for reference types.
                return GetFallbackDefault(parameter.ParameterType);
            }

            if (parameter.IsOptional)
            {
                // Type.Missing lets Invoke apply the parameter's own default when no value is
                // stored.
                return Type.Missing;
            }

            // A required parameter gets false, a zero-initialised value type, or null for
            // reference types.
            return GetFallbackDefault(parameter.ParameterType);
        }

        private static object GetFallbackDefault(Type type)
        {
            if (type == typeof(bool))
            {
                return false;
            }

            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
