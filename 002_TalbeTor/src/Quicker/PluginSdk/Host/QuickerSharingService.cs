/*
 * Lets plugin code upvote a shared host action through reflection alone, because none of the
 * host's types are referenced at compile time. Create probes for the host once, at type
 * initialization, and returns either the working service or the Unavailable null-object, whose
 * vote methods throw. A vote by string id first resolves a shared-action GUID, then the Guid
 * overload tries three host routes in order: the action edit manager, another type exposing
 * VoteActionAsync, and a static VoteSharedActionAsync. The first route that gets a Task back from
 * the host and awaits it ends the call. Host types, methods and services are found by name scans
 * of the host assembly, and a failed lookup becomes false or null rather than an exception, so an
 * id that cannot be resolved, or a route that is missing, ends quietly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// 贡献方向（向 Quicker 共享动作点赞）接口形状。
    /// </summary>
    public interface IQuickerSharingService
    {
        bool IsAvailable { get; }
        /// <summary>
        /// With isSharedOrTemplateId true, the string must itself be the shared GUID. Otherwise it
        /// is treated as a local action id and mapped to its shared id first.
        /// </summary>
        Task VoteAsync(string actionIdOrSharedId, bool isSharedOrTemplateId = false, CancellationToken cancellationToken = default);
        Task VoteAsync(Guid sharedActionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns null when the object has no VoteCount member, or when the value is neither an
        /// int nor a long that fits in int range.
        /// </summary>
        int? TryGetVoteCount(object sharedActionLike);
    }

    /// <summary>
    /// 贡献方向服务。
    /// </summary>
    public sealed class QuickerSharingService : IQuickerSharingService
    {
        /// <summary>
        /// Checked by EnsureAvailable at the start of both VoteAsync overloads. Create only ever
        /// constructs this class with true.
        /// </summary>
        private readonly bool _available;

        private QuickerSharingService(bool available)
        {
            _available = available;
        }

        /// <summary>
        /// Built once, when the class is first used, so this property probes the host (possibly
        /// loading the host assembly from disk) a single time. Calling Create directly probes
        /// again.
        /// </summary>
        public static IQuickerSharingService Instance { get; } = Create();

        public bool IsAvailable => _available;

        private void EnsureAvailable()
        {
            if (!_available)
            {
                throw new InvalidOperationException("Quicker sharing APIs are not available in this process.");
            }
        }

        public async Task VoteAsync(string actionIdOrSharedId, bool isSharedOrTemplateId = false, CancellationToken cancellationToken = default)
        {
            // Availability and cancellation are checked before the id is validated, so a blank id
            // on an unavailable service still throws.
            EnsureAvailable();
            cancellationToken.ThrowIfCancellationRequested();

            // Blank ids, and ids that map to no shared GUID, complete without voting and without
            // an error.
            if (string.IsNullOrWhiteSpace(actionIdOrSharedId))
            {
                return;
            }

            if (!TryResolveSharedActionGuid(actionIdOrSharedId, isSharedOrTemplateId, out var sharedActionId))
            {
                return;
            }

            await VoteAsync(sharedActionId, cancellationToken).ConfigureAwait(false);
        }

        public async Task VoteAsync(Guid sharedActionId, CancellationToken cancellationToken = default)
        {
            EnsureAvailable();
            cancellationToken.ThrowIfCancellationRequested();

            // Guid.Empty is treated like a missing id and ends the call without voting.
            if (sharedActionId == Guid.Empty)
            {
                return;
            }

            // Each route returns false when it cannot find its host type, instance, method or
            // argument shape. Exceptions thrown by a host method that a route does reach are not
            // caught by the routes, so they reach the caller.
            if (await TryVoteViaV1ActionEditMgrAsync(sharedActionId).ConfigureAwait(false))
            {
                return;
            }

            // Of the three routes, only this one can hand the cancellation token on to the host
            // method.
            if (await TryVoteViaSharingServiceAsync(sharedActionId, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            // This route's bool result is ignored, so if all three routes find nothing, the call
            // still completes normally.
            await TryVoteViaWebConnectorAsync(sharedActionId).ConfigureAwait(false);
        }

        public int? TryGetVoteCount(object sharedActionLike)
        {
            if (sharedActionLike == null)
            {
                return null;
            }

            // Looks up a VoteCount property or field, public first, then non-public. For example,
            // a long 42 gives 42, a long 3,000,000,000 lies outside int range and gives null, and
            // a string "42" gives null because nothing is parsed.
            var raw = HostReflection.GetMemberValue(sharedActionLike, "VoteCount");
            if (raw is int i)
            {
                return i;
            }
            if (raw is long l && l >= int.MinValue && l <= int.MaxValue)
            {
                return (int)l;
            }
            return null;
        }

        public static IQuickerSharingService Create()
        {
            // The host counts as present when either type name resolves, or when an assembly named
            // Quicker is loaded or can be loaded from the app base directory. The ResolveType
            // calls also fall back to scanning every loaded assembly.
            var hasTypes = HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker") != null
                || HostReflection.ResolveType("Quicker.Domain.Services.Launcher", "Quicker") != null
                || GetQuickerAssembly() != null;
            if (!hasTypes)
            {
                return Unavailable.Instance;
            }

            return new QuickerSharingService(available: true);
        }

        /// <summary>
        /// For a local id, the attempts run in this order: the plugin action store's
        /// ShareOrSourceId, then the host's action item (source id, then shared id), then parsing
        /// the id itself. On failure, it returns false with Guid.Empty in sharedActionId.
        /// </summary>
        private static bool TryResolveSharedActionGuid(string actionId, bool isSharedOrTemplateId, out Guid sharedActionId)
        {
            sharedActionId = Guid.Empty;
            if (string.IsNullOrWhiteSpace(actionId))
            {
                return false;
            }

            if (isSharedOrTemplateId)
            {
                // An id the caller declared as shared is never looked up. For example,
                // "not-a-guid", or the text of Guid.Empty, just returns false.
                return Guid.TryParse(actionId, out sharedActionId) && sharedActionId != Guid.Empty;
            }

            try
            {
                // An exception from this lookup, or a ShareOrSourceId that is not a GUID, falls
                // through to the next attempt.
                var action = QuickerHost.Actions.Find(actionId);
                if (!string.IsNullOrWhiteSpace(action?.ShareOrSourceId) &&
                    Guid.TryParse(action.ShareOrSourceId, out sharedActionId) &&
                    sharedActionId != Guid.Empty)
                {
                    return true;
                }
            }
            catch
            {
                // 本地动作或幽灵 id 没有共享 id 时继续回退。
            }

            if (TryResolveFromActionItem2(actionId, out sharedActionId))
            {
                return true;
            }

            // Final fallback: a local id that is itself a non-empty GUID is used to vote as though
            // it were the shared id.
            return Guid.TryParse(actionId, out sharedActionId) && sharedActionId != Guid.Empty;
        }

        /// <summary>
        /// SourceActionInfo.Id is preferred over SharedActionInfo.SharedActionId. Each must hold a
        /// boxed non-empty Guid, so an id stored there as a string is ignored.
        /// </summary>
        private static bool TryResolveFromActionItem2(string actionId, out Guid sharedActionId)
        {
            sharedActionId = Guid.Empty;
            var actionItem = TryGetActionItem2(actionId);
            if (actionItem == null)
            {
                return false;
            }

            var sourceActionInfo = HostReflection.GetMemberValue(actionItem, "SourceActionInfo");
            var sourceId = sourceActionInfo == null ? null : HostReflection.GetMemberValue(sourceActionInfo, "Id");
            if (sourceId is Guid g && g != Guid.Empty)
            {
                sharedActionId = g;
                return true;
            }

            var sharedActionInfo = HostReflection.GetMemberValue(actionItem, "SharedActionInfo");
            var sharedId = sharedActionInfo == null ? null : HostReflection.GetMemberValue(sharedActionInfo, "SharedActionId");
            if (sharedId is Guid gid && gid != Guid.Empty)
            {
                sharedActionId = gid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Asks the host's action lookup service, obtained through Launcher, for the action by id.
        /// Every failure, including an exception thrown by the host, gives null.
        /// </summary>
        private static object TryGetActionItem2(string actionId)
        {
            try
            {
                // The first type name that resolves wins; the second name is tried only when the
                // first is absent.
                var launcherLookupType = HostReflection.ResolveType("Quicker.Domain.Services.Actions.ActionRuntimeLookupService", "Quicker")
                                       ?? HostReflection.ResolveType("Quicker.Domain.Services.ActionItem2Store", "Quicker");
                if (launcherLookupType == null)
                {
                    return null;
                }

                var launcherLookup = TryGetService(launcherLookupType);
                if (launcherLookup == null)
                {
                    return null;
                }

                    // Takes the first public instance method, in reflection order, that has either
                    // name and one or two parameters. Neither name is preferred over the other.
                    var methodInfo = launcherLookup.GetType()
                        .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => (m.Name == "GetActionByIdOrNameOrSourceId" || m.Name == "GetActionById") &&
                                            m.GetParameters().Length is 1 or 2);

                if (methodInfo == null)
                {
                    return null;
                }

                object result;
                var paramInfos = methodInfo.GetParameters();
                // A two-parameter method with a string first parameter gets true as its second
                // argument. A Guid first parameter needs the id parsed first, and any other shape
                // gets the raw string.
                if (paramInfos.Length == 2 && paramInfos[0].ParameterType == typeof(string))
                {
                    result = methodInfo.Invoke(launcherLookup, new object[] { actionId, true });
                }
                else if (paramInfos[0].ParameterType == typeof(Guid))
                {
                    // An id that is not a GUID cannot be passed to a Guid parameter, so the lookup
                    // gives up.
                    if (!Guid.TryParse(actionId, out var guidValue))
                    {
                        return null;
                    }

                    result = methodInfo.Invoke(launcherLookup, new object[] { guidValue });
                }
                else
                {
                    result = methodInfo.Invoke(launcherLookup, new object[] { actionId });
                }

                return UnwrapActionItem(result);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-null member among "action", "Action", "Item1" and "actionItem", in
        /// that order. For example, a ValueTuple result exposes its first element through the
        /// public field Item1. If none match, the result itself is taken as the action item.
        /// </summary>
        private static object UnwrapActionItem(object result)
        {
            if (result == null)
            {
                return null;
            }

            return HostReflection.GetMemberValue(result, "action")
                   ?? HostReflection.GetMemberValue(result, "Action")
                   ?? HostReflection.GetMemberValue(result, "Item1")
                   ?? HostReflection.GetMemberValue(result, "actionItem")
                   ?? result;
        }

        /// <summary>
        /// Route one: gets the host's edit-manager instance from a static AppState accessor and
        /// calls its instance VoteActionAsync, which takes a single action argument.
        /// </summary>
        private static async Task<bool> TryVoteViaV1ActionEditMgrAsync(Guid sharedActionId)
        {
            var editMgrType = HostReflection.ResolveType("Quicker.Domain.Services.ActionEditMgr", "Quicker");
            if (editMgrType == null)
            {
                return false;
            }

            var editMgr = TryResolveActionEditMgr(editMgrType);
            if (editMgr == null)
            {
                return false;
            }

            // The state-machine search also finds non-public async methods. The plain name search
            // is used when no AsyncStateMachineAttribute links a method to a matching nested type.
            var voteMethod = FindAsyncMethodByStateMachineName("VoteActionAsync", true, editMgrType) ?? FindMethodByName("VoteActionAsync", true, editMgrType);
            if (voteMethod == null || voteMethod.IsStatic)
            {
                return false;
            }

            var args = voteMethod.GetParameters();
            if (args.Length != 1)
            {
                return false;
            }

            var actionParameterType = args[0].ParameterType;
            // The parameter type decides how the shared id is attached. A type with a public
            // SourceActionInfo property gets SourceActionInfo.Id set to the Guid; any other type
            // gets TemplateId set to the GUID's hyphenated "D" string.
            object action = actionParameterType.GetProperty("SourceActionInfo", BindingFlags.Instance | BindingFlags.Public) != null
                ? CreateActionItem2WithSourceId(actionParameterType, sharedActionId)
                : CreateV1ActionItemWithTemplateId(actionParameterType, sharedActionId);
            if (action == null)
            {
                return false;
            }

            // Only a Task return counts as success and is awaited; any other return value makes
            // this route report false.
            if (voteMethod.Invoke(editMgr, new[] { action }) is Task task)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Needs a public parameterless constructor. A failed construction, or a TemplateId of the
        /// wrong type, is caught and gives null. An item with no TemplateId member is still
        /// returned, unchanged.
        /// </summary>
        private static object CreateV1ActionItemWithTemplateId(Type actionItemType, Guid sharedActionId)
        {
            try
            {
                var item = Activator.CreateInstance(actionItemType);
                if (item == null)
                {
                    return null;
                }

                TrySetMember(item, "TemplateId", sharedActionId.ToString("D"));
                return item;
            }
            catch
            {
                return null;
            }
        }

        private static object TryResolveActionEditMgr(Type editMgrType)
        {
            var appStateType = HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker");
            if (appStateType == null)
            {
                return null;
            }

            try
            {
                // Picks the first static parameterless AppState method, public or not and whatever
                // its name, whose return type is exactly the edit-manager type. A method that
                // returns a base type or an interface does not match.
                var method = appStateType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m => m.ReturnType == editMgrType && m.GetParameters().Length == 0);
                return method?.Invoke(null, null);
            }
            catch
            {
                return null;
            }
        }

        private static async Task<bool> TryVoteViaSharingServiceAsync(Guid sharedActionId, CancellationToken cancellationToken)
        {
            // Scans the whole host assembly but ActionEditMgr; the first instance VoteActionAsync
            // found decides this route.
            var editMgrType = HostReflection.ResolveType("Quicker.Domain.Services.ActionEditMgr", "Quicker");
            // Passing editMgrType as skipType leaves it out of the scan. When editMgrType did not
            // resolve, skipType is null and nothing is skipped, which is why the declaring type's
            // name is also checked below.
            var voteMethod = FindAsyncMethodByStateMachineName("VoteActionAsync", true, skipType: editMgrType) ?? FindMethodByName("VoteActionAsync", true, skipType: editMgrType);
            if (voteMethod == null || voteMethod.IsStatic || voteMethod.DeclaringType == null)
            {
                return false;
            }

            // Rejects any declaring type whose name merely contains ActionEditMgr. Because each
            // scan returns only its first match, hitting such a type ends this route rather than
            // searching further.
            if (voteMethod.DeclaringType.Name.AsSpan().Contains("ActionEditMgr".AsSpan(), StringComparison.Ordinal))
            {
                return false;
            }

            // The declaring type is requested as a service from Launcher, so a type the host
            // cannot supply ends this route.
            var service = TryGetService(voteMethod.DeclaringType);
            if (service == null)
            {
                return false;
            }

            var args = voteMethod.GetParameters();
            if (args.Length < 1 || args.Length > 2)
            {
                return false;
            }

            var action = CreateActionItem2WithSourceId(args[0].ParameterType, sharedActionId);
            if (action == null)
            {
                return false;
            }

            // The accepted shapes are (action) and (action, CancellationToken). A two-parameter
            // method with any other second type leaves methodArgs null, and the route reports
            // false.
            object[] methodArgs = null;
            if (args.Length == 1)
            {
                methodArgs = new[] { action };
            }
            else if (args.Length == 2 && args[1].ParameterType == typeof(CancellationToken))
            {
                methodArgs = new[] { action, cancellationToken };
            }

            if (methodArgs == null)
            {
                return false;
            }

            if (voteMethod.Invoke(service, methodArgs) is Task task)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the argument for the vote methods. If the type has a SourceActionInfo property,
        /// it gets a new info object whose Id is the Guid itself; otherwise the item gets a
        /// TemplateId "D" string. Both objects need public parameterless constructors, and any
        /// exception gives null.
        /// </summary>
        private static object CreateActionItem2WithSourceId(Type actionParameterType, Guid sharedActionId)
        {
            try
            {
                var item = Activator.CreateInstance(actionParameterType);
                if (item == null)
                {
                    return null;
                }

                var sourceInfoProp = actionParameterType.GetProperty("SourceActionInfo", BindingFlags.Instance | BindingFlags.Public);
                if (sourceInfoProp == null)
                {
                    TrySetMember(item, "TemplateId", sharedActionId.ToString("D"));
                    return item;
                }

                var sourceInfo = Activator.CreateInstance(sourceInfoProp.PropertyType);
                if (sourceInfo == null)
                {
                    return null;
                }

                // Id is set before the info object is attached. If the info type has no writable
                // Id member, the item is still returned, with an info object that lacks the id.
                TrySetMember(sourceInfo, "Id", sharedActionId);
                sourceInfoProp.SetValue(item, sourceInfo);
                return item;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Route three: calls the first static VoteSharedActionAsync found in the host assembly
        /// that takes exactly one Guid, with no instance.
        /// </summary>
        private static async Task<bool> TryVoteViaWebConnectorAsync(Guid sharedActionId)
        {
            var voteMethod = FindAsyncMethodByStateMachineName("VoteSharedActionAsync", instancePreferred: false) ?? FindMethodByName("VoteSharedActionAsync", instancePreferred: false);
            if (voteMethod == null || !voteMethod.IsStatic)
            {
                return false;
            }

            var args = voteMethod.GetParameters();
            if (args.Length != 1 || args[0].ParameterType != typeof(Guid))
            {
                return false;
            }

            if (voteMethod.Invoke(null, new object[] { sharedActionId }) is Task task)
            {
                await task.ConfigureAwait(false);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a property, public or not, when it has a setter, and otherwise a field with the
        /// same name; with neither, nothing happens. A value of the wrong type makes SetValue
        /// throw, which the calling Create methods catch.
        /// </summary>
        private static void TrySetMember(object target, string name, object value)
        {
            var type = target.GetType();
            var prop = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite)
            {
                prop.SetValue(target, value);
                return;
            }

            type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.SetValue(target, value);
        }

        /// <summary>
        /// Gets an instance of serviceType from the host's static Launcher by closing a
        /// parameterless generic TryGetService&lt;T&gt;, or GetService&lt;T&gt; when
        /// TryGetService&lt;T&gt; is absent. Returns null when Launcher or both methods are
        /// missing, or when the call throws, for example because serviceType breaks a generic
        /// constraint.
        /// </summary>
        private static object TryGetService(Type serviceType)
        {
            var launcherType = HostReflection.ResolveType("Quicker.Domain.Services.Launcher", "Quicker");
            if (launcherType == null)
            {
                return null;
            }

            var launcherMethod = launcherType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "TryGetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
            var getServiceMethod = launcherType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

            try
            {
                if (launcherMethod != null)
                {
                    return launcherMethod.MakeGenericMethod(serviceType).Invoke(null, null);
                }

                return getServiceMethod != null
                    ? getServiceMethod.MakeGenericMethod(serviceType).Invoke(null, null)
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For each scanned type, nested types whose names start with "&lt;" + asyncMethodName +
        /// "&gt;d__" are matched against each method's AsyncStateMachineAttribute. With
        /// instancePreferred true only instance methods are returned, and with false only static
        /// ones; the first match in scan order wins. Scans only declaringType when it is given, and
        /// otherwise every loadable host type except skipType.
        /// </summary>
        private static MethodInfo FindAsyncMethodByStateMachineName(string asyncMethodName, bool instancePreferred, Type declaringType = null, Type skipType = null)
        {
            IEnumerable<Type> typesToScan;
            if (declaringType != null)
            {
                typesToScan = new[] { declaringType };
            }
            else
            {
                var quicker = GetQuickerAssembly();
                if (quicker == null)
                {
                    return null;
                }

                typesToScan = SafeGetTypes(quicker);
            }

            foreach (var t in typesToScan.Where(t => t != skipType))
            {
                Type[] nested;
                // A type whose nested types or methods cannot be enumerated is skipped, and the
                // scan goes on.
                try
                {
                    nested = t.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public);
                }
                catch
                {
                    continue;
                }

                foreach (var nestedType in nested)
                {
                    if (!nestedType.Name.StartsWith("<" + asyncMethodName + ">d__", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    MethodInfo[] methods;
                    try
                    {
                        methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var m in methods)
                    {
                        System.Runtime.CompilerServices.AsyncStateMachineAttribute sm = null;
                        try
                        {
                            // A failure to read the attribute counts as no attribute.
                            sm = m.GetCustomAttribute<System.Runtime.CompilerServices.AsyncStateMachineAttribute>();
                        }
                        catch
                        {
                        }

                        if (sm?.StateMachineType != nestedType)
                        {
                            continue;
                        }

                        if (instancePreferred && !m.IsStatic)
                        {
                            return m;
                        }

                        if (!instancePreferred && m.IsStatic)
                        {
                            return m;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same scan and staticness rules as FindAsyncMethodByStateMachineName but matches
        /// the plain method name. Among same-named overloads, the first in reflection order with
        /// the requested staticness wins.
        /// </summary>
        private static MethodInfo FindMethodByName(string methodName, bool instancePreferred, Type declaringType = null, Type skipType = null)
        {
            IEnumerable<Type> typesToScan;
            if (declaringType != null)
            {
                typesToScan = new[] { declaringType };
            }
            else
            {
                var quicker = GetQuickerAssembly();
                if (quicker == null)
                {
                    return null;
                }

                typesToScan = SafeGetTypes(quicker);
            }

            foreach (var t in typesToScan.Where(t => t != skipType))
            {
                MethodInfo[] methods;
                try
                {
                    methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch
                {
                    continue;
                }

                foreach (var m in methods.Where(m => m.Name == methodName))
                {
                    if (instancePreferred && !m.IsStatic)
                    {
                        return m;
                    }

                    if (!instancePreferred && m.IsStatic)
                    {
                        return m;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Prefers an already loaded assembly whose simple name is Quicker, ignoring case.
        /// Otherwise it loads Quicker.dll from the application base directory, and returns null
        /// when that file does not exist.
        /// </summary>
        private static Assembly GetQuickerAssembly()
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Quicker", StringComparison.OrdinalIgnoreCase));
            if (assembly != null)
            {
                return assembly;
            }

            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "Quicker.dll");
            if (!System.IO.File.Exists(path))
            {
                return null;
            }

            return Assembly.LoadFrom(path);
        }

        /// <summary>
        /// When some types fail to load, ReflectionTypeLoadException.Types still holds the ones
        /// that loaded, with nulls in place of the failures. The nulls are dropped so the scan can
        /// cover the rest.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly asm)
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
        /// <summary>
        /// Returned by Create when the host is not detected. IsAvailable is false, both VoteAsync
        /// overloads throw the same InvalidOperationException message as EnsureAvailable, and
        /// TryGetVoteCount returns null.
        /// </summary>
        private sealed class Unavailable : IQuickerSharingService
        {
            public static Unavailable Instance { get; } = new Unavailable();
            public bool IsAvailable => false;
            public Task VoteAsync(string actionIdOrSharedId, bool isSharedOrTemplateId = false, CancellationToken cancellationToken = default)
                => throw new InvalidOperationException("Quicker sharing APIs are not available in this process.");
            public Task VoteAsync(Guid sharedActionId, CancellationToken cancellationToken = default)
                => throw new InvalidOperationException("Quicker sharing APIs are not available in this process.");
            public int? TryGetVoteCount(object sharedActionLike) => null;
        }
    }
}
