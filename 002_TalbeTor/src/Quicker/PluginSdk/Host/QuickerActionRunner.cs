/*
 * Finds, lists, runs and opens actions for editing inside the Quicker host process, reaching its
 * types only through reflection. Create tries the service-based layout (TryCreateV2), then the
 * AppState-based layout (TryCreateV1), and otherwise returns a stub whose members report that
 * nothing is available. Each layout supplies delegates, which the runner stores; the public
 * members check availability and the key before calling them. Running tries
 * AppServer.ExecuteActionByIdOrName first, and under TryCreateV2 it then tries
 * ActionExecutionService. Host action objects are turned into ActionBrief values by reading their
 * members by name.
 */
namespace Quicker.PluginSdk.Host;

using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

public sealed class QuickerActionRunner : IQuickerActionRunner
{
    /// <summary>
    /// Built once, when the type is first used, from whichever layout Create finds at that moment.
    /// QuickerHost.ResetToDefaults calls Create again to get a fresh runner.
    /// </summary>
    public static IQuickerActionRunner Instance { get; } = Create();

    /// <summary>
    /// These delegates come from TryCreateV2 or TryCreateV1. Each one resolves host objects again
    /// on every call instead of caching them.
    /// </summary>
    private readonly Func<string, ActionBrief?> _find;
    private readonly Func<IReadOnlyList<ActionBrief>> _list;
    private readonly Func<string, string?, bool, bool, CancellationToken, Task> _run;
    private readonly Action<string> _edit;
    private readonly bool _available;

    private QuickerActionRunner(
        bool available,
        Func<string, ActionBrief?> find,
        Func<IReadOnlyList<ActionBrief>> list,
        Func<string, string?, bool, bool, CancellationToken, Task> run,
        Action<string> edit)
    {
        _available = available;
        _find = find;
        _list = list;
        _run = run;
        _edit = edit;
    }

    public bool IsAvailable => _available;

    /// <summary>
    /// A blank key returns null without reaching the host.
    /// </summary>
    public ActionBrief? Find(string idOrNameOrSource)
    {
        EnsureAvailable();
        if (string.IsNullOrWhiteSpace(idOrNameOrSource))
        {
            return null;
        }

        return _find(idOrNameOrSource);
    }

    public IReadOnlyList<ActionBrief> List()
    {
        EnsureAvailable();
        return _list();
    }

    /// <summary>
    /// The delegates do their work synchronously and return a completed task. Because this method
    /// is async, an exception from the checks or from the delegate ends up in the returned task
    /// rather than being thrown at the call.
    /// </summary>
    public async Task RunAsync(
        string idOrNameOrSource,
        string? inputParam = null,
        bool wait = false,
        bool record = true,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (string.IsNullOrWhiteSpace(idOrNameOrSource))
        {
            throw new ArgumentException("Action id/name/source is required.", nameof(idOrNameOrSource));
        }

        await _run(idOrNameOrSource, inputParam, wait, record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike RunAsync, this method throws straight to the caller.
    /// </summary>
    public void Edit(string idOrNameOrSource)
    {
        EnsureAvailable();
        if (string.IsNullOrWhiteSpace(idOrNameOrSource))
        {
            throw new ArgumentException("Action id/name/source is required.", nameof(idOrNameOrSource));
        }

        _edit(idOrNameOrSource);
    }

    private void EnsureAvailable()
    {
        if (!_available)
        {
            throw new InvalidOperationException("Quicker action host APIs are not available in this process.");
        }
    }

    /// <summary>
    /// The order decides the result. When both layouts can be resolved, the TryCreateV2 runner
    /// wins. When neither can, callers get the Unavailable stub.
    /// </summary>
    public static IQuickerActionRunner Create()
    {
        if (TryCreateV2(out QuickerActionRunner? v2))
        {
            return v2!;
        }

        if (TryCreateV1(out QuickerActionRunner? v1))
        {
            return v1!;
        }

        return Unavailable.Instance;
    }

    /// <summary>
    /// Needs both the Launcher and ActionRuntimeLookupService types, plus a public static generic
    /// GetService or TryGetService method with no parameters on Launcher. If any of these is
    /// missing, the next layout is tried.
    /// </summary>
    private static bool TryCreateV2(out QuickerActionRunner? runner)
    {
        runner = null;
        Type? facade = HostReflection.ResolveType(
            "Quicker.Domain.Services.Launcher",
            "Quicker");
        Type? lookupType = HostReflection.ResolveType(
            "Quicker.Domain.Services.Actions.ActionRuntimeLookupService",
            "Quicker");

        if (facade == null || lookupType == null)
        {
            return false;
        }

        MethodInfo? getService = facade
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);
        MethodInfo? tryGetService = facade
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == "TryGetService" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

        if (getService == null && tryGetService == null)
        {
            return false;
        }

        // Prefers TryGetService over GetService. Any exception during the call is swallowed and
        // reported as null, so callers treat it as "service not present".
        object? Resolve(Type serviceType)
        {
            try
            {
                if (tryGetService != null)
                {
                    MethodInfo generic = tryGetService.MakeGenericMethod(serviceType);
                    return generic.Invoke(null, null);
                }

                if (getService != null)
                {
                    MethodInfo generic = getService.MakeGenericMethod(serviceType);
                    return generic.Invoke(null, null);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        // Looks for GetActionByIdOrNameOrSourceId taking a string first and one or two parameters
        // in total; the two-parameter form gets true as its second argument. Unlike the
        // TryCreateV1 lookup, exceptions from the host call are not caught here.
        ActionBrief? find(string key)
        {
            object? lookup = Resolve(lookupType);
            if (lookup == null)
            {
                return null;
            }

            MethodInfo? method = lookup.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetActionByIdOrNameOrSourceId"
                    && m.GetParameters().Length is 1 or 2
                    && m.GetParameters()[0].ParameterType == typeof(string));
            if (method == null)
            {
                return null;
            }

            object? action = method.GetParameters().Length == 2
                ? method.Invoke(lookup, [key, true])
                : method.Invoke(lookup, [key]);
            return ToActionBrief(UnwrapAction(action));
        }

        // Cancellation is checked once, before any host call. The AppServer path is tried before
        // ActionExecutionService, and the method throws only when neither one applies.
        Task run(string key, string? input, bool wait, bool record, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (TryRunViaAppServer(key, input, wait, record))
            {
                return Task.CompletedTask;
            }

            if (TryRunViaActionExecutionService(Resolve, key, input, wait, record, ct))
            {
                return Task.CompletedTask;
            }

            throw new InvalidOperationException("Cannot run action: ActionExecutionService/AppServer.ExecuteActionByIdOrName is not available.");
        }

        // Falls back to a quicker:editaction: URI opened by the shell. The key is first mapped to
        // an action Id through find, and the raw key is used when no action matches.
        void edit(string key)
        {
            if (TryEditViaAppServer(key))
            {
                return;
            }

            ActionBrief? brief = find(key);
            string id = brief?.Id ?? key;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "quicker:editaction:" + id,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to edit action '{id}'.", ex);
            }
        }

        // Under this layout List always returns an empty list.
        runner = new QuickerActionRunner(
            available: true,
            find: find,
            list: () => Array.Empty<ActionBrief>(),
            run: run,
            edit: edit);
        return true;
    }

    /// <summary>
    /// Only the AppState type is checked up front. DataService is read again on every Find and List
    /// call.
    /// </summary>
    private static bool TryCreateV1(out QuickerActionRunner? runner)
    {
        runner = null;
        if (HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker") == null)
        {
            return false;
        }

        object? GetDataService()
        {
            Type? appState = HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker");
            return appState == null ? null : HostReflection.GetStaticProperty(appState, "DataService");
        }

        // When GetActionById takes a Guid, a key that does not parse as a Guid returns null, so
        // names and source ids never match here. Any failure in the host call also yields null.
        ActionBrief? Find(string key)
        {
            object? dataService = GetDataService();
            if (dataService == null)
            {
                return null;
            }

            MethodInfo? method = dataService.GetType().GetMethod("GetActionById",
                BindingFlags.Public | BindingFlags.Instance);
            if (method == null)
            {
                return null;
            }

            try
            {
                ParameterInfo[] parameters = method.GetParameters();
                object? tuple;
                if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Guid))
                {
                    if (!Guid.TryParse(key, out Guid id))
                    {
                        return null;
                    }

                    tuple = method.Invoke(dataService, [id]);
                }
                else
                {
                    tuple = method.Invoke(dataService, [key]);
                }

                return ToActionBrief(UnwrapAction(tuple));
            }
            catch
            {
                return null;
            }
        }

        // Items are passed to ToActionBrief without UnwrapAction. Items lacking an Id drop out,
        // and any failure gives an empty list.
        IReadOnlyList<ActionBrief> ListImpl()
        {
            object? dataService = GetDataService();
            MethodInfo? method = dataService?.GetType().GetMethod("GetAllActionItems",
                BindingFlags.Public | BindingFlags.Instance);
            if (dataService == null || method == null)
            {
                return Array.Empty<ActionBrief>();
            }

            try
            {
                if (method.Invoke(dataService, null) is not IEnumerable enumerable)
                {
                    return Array.Empty<ActionBrief>();
                }

                return enumerable.Cast<object>()
                    .Select(ToActionBrief)
                    .Where(item => item != null)
                    .Cast<ActionBrief>()
                    .ToList();
            }
            catch
            {
                return Array.Empty<ActionBrief>();
            }
        }

        // Only the AppServer path exists under this layout.
        Task Run(string key, string? input, bool wait, bool record, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!TryRunViaAppServer(key, input, wait, record))
            {
                throw new InvalidOperationException("Quicker AppServer is not available.");
            }

            return Task.CompletedTask;
        }

        void Edit(string key)
        {
            if (!TryEditViaAppServer(key))
            {
                throw new InvalidOperationException($"EditActionById is not available for '{key}'.");
            }
        }

        runner = new QuickerActionRunner(
            available: true,
            find: Find,
            list: ListImpl,
            run: Run,
            edit: Edit);
        return true;
    }

    /// <summary>
    /// Returns false only when AppState, AppServer or the execute method cannot be found. An error
    /// reported by the host is thrown, not returned as false.
    /// </summary>
    private static bool TryRunViaAppServer(string key, string? input, bool wait, bool record)
    {
        Type? appState = HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker");
        object? server = appState == null ? null : HostReflection.GetStaticProperty(appState, "AppServer");
        if (server == null)
        {
            return false;
        }

        return TryInvokeExecuteActionByIdOrName(server, key, input, wait, record);
    }

    /// <summary>
    /// Tries ExecuteActionByIdOrName on the resolved service first. If that is missing, it uses a
    /// RunActionAsync method that has at least four parameters and a string first parameter.
    /// </summary>
    private static bool TryRunViaActionExecutionService(
        Func<Type, object?> resolveService,
        string key,
        string? input,
        bool wait,
        bool record,
        CancellationToken cancellationToken)
    {
        Type? serviceType = HostReflection.ResolveType(
            "Quicker.Domain.Services.Actions.ActionExecutionService",
            "Quicker");
        if (serviceType == null)
        {
            return false;
        }

        object? service = resolveService(serviceType);
        if (service == null)
        {
            return false;
        }

        // The token is checked just before the host call is made.
        cancellationToken.ThrowIfCancellationRequested();
        if (TryInvokeExecuteActionByIdOrName(service, key, input, wait, record))
        {
            return true;
        }

        MethodInfo? runAsyncMethod = service.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "RunActionAsync" && m.GetParameters().Length >= 4
                && m.GetParameters()[0].ParameterType == typeof(string));
        if (runAsyncMethod == null)
        {
            return false;
        }

        // The fixed slots are key, wait, record and the launch-source enum. Each later parameter
        // gets the input if it is a string named param or inputParam, or is the last parameter;
        // otherwise it gets its declared default, or else the default of its type. For example, a
        // trailing CancellationToken with no default receives default(CancellationToken).
        ParameterInfo[] runParams = runAsyncMethod.GetParameters();
        object[] runArgs = new object[runParams.Length];
        runArgs[0] = key;
        runArgs[1] = wait;
        runArgs[2] = record;
        runArgs[3] = ResolveEnum(runParams[3].ParameterType, "Extern", "FloatButton", "NA");
        for (int i = 4; i < runParams.Length; i++)
        {
            if (runParams[i].ParameterType == typeof(string)
                && (string.Equals(runParams[i].Name, "param", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(runParams[i].Name, "inputParam", StringComparison.OrdinalIgnoreCase)
                    || i == runParams.Length - 1))
            {
                runArgs[i] = input ?? string.Empty;
                continue;
            }

            if (runParams[i].HasDefaultValue)
            {
                runArgs[i] = runParams[i].DefaultValue;
                continue;
            }

            runArgs[i] = runParams[i].ParameterType.IsValueType
                ? Activator.CreateInstance(runParams[i].ParameterType)
                : null;
        }

        // With wait set, the returned task is waited on, so failures of the run reach the caller.
        var task = runAsyncMethod.Invoke(service, runArgs) as Task;
        if (wait)
        {
            task?.GetAwaiter().GetResult();
        }

        // Without wait, this returns true as soon as RunActionAsync has been invoked.
        return true;
    }

    /// <summary>
    /// Only overloads with at least seven parameters and a string first parameter match. The slots
    /// are filled in fixed positions: key, null, false, wait, isSubAction, the input (or empty),
    /// and the launch-source enum; any further parameters get their defaults or null.
    /// </summary>
    private static bool TryInvokeExecuteActionByIdOrName(
        object target,
        string key,
        string? input,
        bool wait,
        bool isSubAction)
    {
        MethodInfo? method = target.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "ExecuteActionByIdOrName"
                && m.GetParameters().Length >= 7
                && m.GetParameters()[0].ParameterType == typeof(string));
        if (method == null)
        {
            return false;
        }

        ParameterInfo[] parameters = method.GetParameters();
        object?[] args = new object?[parameters.Length];
        args[0] = key;
        args[1] = null;
        args[2] = false;
        args[3] = wait;
        args[4] = isSubAction;
        args[5] = input ?? string.Empty;
        args[6] = ResolveEnum(parameters[6].ParameterType, "Extern", "FloatButton", "NA");
        for (int i = 7; i < parameters.Length; i++)
        {
            args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;
        }

        // The host returns a tuple whose Item3 holds an error message. A null tuple, or a missing
        // or blank Item3, counts as success; a non-blank message is thrown as
        // InvalidOperationException.
        object? tuple = method.Invoke(target, args);
        string? errorMsg = tuple == null ? null : HostReflection.GetMemberValue(tuple, "Item3") as string;
        if (!string.IsNullOrWhiteSpace(errorMsg))
        {
            throw new InvalidOperationException(errorMsg);
        }

        return true;
    }

    private static bool TryEditViaAppServer(string key)
    {
        Type? appState = HostReflection.ResolveType("Quicker.Domain.AppState", "Quicker");
        object? server = appState == null ? null : HostReflection.GetStaticProperty(appState, "AppServer");
        if (server == null)
        {
            return false;
        }

        MethodInfo? editMethod = server.GetType()
            .GetMethod("EditActionById", BindingFlags.Public | BindingFlags.Instance);
        if (editMethod == null)
        {
            return false;
        }

        // The key goes in as a string, whatever parameter type EditActionById declares.
        editMethod.Invoke(server, new object[] { key });
        return true;
    }

    /// <summary>
    /// Host calls may return the action itself, a wrapper or a tuple. The first non-null member
    /// among action, Action, actionItem, ActionItem and Item1 wins, and when none is found the
    /// object itself is returned.
    /// </summary>
    private static object? UnwrapAction(object? tuple)
    {
        if (tuple == null)
        {
            return null;
        }

        return HostReflection.GetMemberValue(tuple, "action")
            ?? HostReflection.GetMemberValue(tuple, "Action")
            ?? HostReflection.GetMemberValue(tuple, "actionItem")
            ?? HostReflection.GetMemberValue(tuple, "ActionItem")
            ?? HostReflection.GetMemberValue(tuple, "Item1")
            ?? tuple;
    }

    /// <summary>
    /// A non-blank Id (or id) is required; without one the result is null, which is what List
    /// filters on. The other fields fall back in turn, from top-level members to Presentation
    /// members to empty or null.
    /// </summary>
    private static ActionBrief? ToActionBrief(object? action)
    {
        if (action == null)
        {
            return null;
        }

        string? id = HostReflection.AsString(HostReflection.GetMemberValue(action, "Id"))
            ?? HostReflection.AsString(HostReflection.GetMemberValue(action, "id"));
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        object? presentation = HostReflection.GetMemberValue(action, "Presentation");
        string title = HostReflection.AsString(HostReflection.GetMemberValue(action, "Title"))
            ?? HostReflection.AsString(HostReflection.GetMemberValue(action, "Name"))
            ?? GetPresentationValue(presentation, "Title")
            ?? string.Empty;

        // A non-empty Guid source id is formatted with "D", as 32 hex digits in hyphenated groups.
        // Other values go through AsString. SharedActionId, SourceId and TemplateId are consulted
        // only if the result is still null.
        string? sourceId = null;
        object? source = HostReflection.GetMemberValue(action, "SourceActionInfo");
        if (source is { })
        {
            object? sourceRawId = HostReflection.GetMemberValue(source, "Id");
            if (sourceRawId is Guid guid && guid != Guid.Empty)
            {
                sourceId = guid.ToString("D");
            }
            else
            {
                sourceId = HostReflection.AsString(sourceRawId);
            }
        }

        sourceId ??= HostReflection.AsString(HostReflection.GetMemberValue(action, "SharedActionId"))
            ?? HostReflection.AsString(HostReflection.GetMemberValue(action, "SourceId"))
            ?? HostReflection.AsString(HostReflection.GetMemberValue(action, "TemplateId"));

        string? type = HostReflection.AsString(HostReflection.GetMemberValue(action, "Data"))
            ?? HostReflection.AsString(HostReflection.GetMemberValue(action, "OperationPayload"));
        string? icon = HostReflection.AsString(HostReflection.GetMemberValue(action, "Icon"))
            ?? GetPresentationValue(presentation, "Icon");
        string? description = HostReflection.AsString(HostReflection.GetMemberValue(action, "Description"))
            ?? GetPresentationValue(presentation, "Description");
        string? contextMenu = HostReflection.AsString(HostReflection.GetMemberValue(action, "ContextMenuData"));
        DateTime? lastUpdated = null;
        object? lastEdit = HostReflection.GetMemberValue(action, "LastEditTimeUtc");
        if (lastEdit is DateTime time)
        {
            lastUpdated = time;
        }

        return new ActionBrief(
            id: id!,
            title: title,
            shareOrSourceId: sourceId,
            dataSummary: Truncate(type, 120),
            icon: icon,
            description: description,
            contextMenuData: contextMenu,
            lastEditTimeUtc: lastUpdated);
    }

    private static string? GetPresentationValue(object? presentation, string name)
    {
        return presentation == null ? null : HostReflection.AsString(HostReflection.GetMemberValue(presentation, name));
    }

    /// <summary>
    /// Strings of up to max characters, and null or empty strings, come back unchanged. A
    /// 300-character Data value is cut to its first 120 characters.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        return string.IsNullOrEmpty(value) || value.Length <= max ? value : value.Substring(0, max);
    }

    /// <summary>
    /// A non-enum type gets Activator.CreateInstance. For an enum, the names are tried in order
    /// with case-sensitive Enum.Parse: Extern, then FloatButton, then NA. When none exists, the
    /// first entry of Enum.GetValues is used, which is the member with the lowest underlying value.
    /// </summary>
    private static object? ResolveEnum(Type enumType, params string[] preferredNames)
    {
        if (!enumType.IsEnum)
        {
            return Activator.CreateInstance(enumType);
        }

        foreach (string name in preferredNames)
        {
            try
            {
                return Enum.Parse(enumType, name);
            }
            catch (ArgumentException)
            {
            }
        }

        return Enum.GetValues(enumType).GetValue(0);
    }

    /// <summary>
    /// Queries return empty results, RunAsync hands back a faulted task instead of throwing, and
    /// Edit throws.
    /// </summary>
    private sealed class Unavailable : IQuickerActionRunner
    {
        public static Unavailable Instance { get; } = new();
        public bool IsAvailable => false;

        public ActionBrief? Find(string idOrNameOrSource) => null;

        public IReadOnlyList<ActionBrief> List() => Array.Empty<ActionBrief>();

        public Task RunAsync(
            string idOrNameOrSource,
            string? inputParam = null,
            bool wait = false,
            bool record = true,
            CancellationToken cancellationToken = default)
            => Task.FromException(new InvalidOperationException("Quicker action host APIs are not available."));

        public void Edit(string idOrNameOrSource)
        {
            throw new InvalidOperationException("Quicker action host APIs are not available.");
        }
    }
}
