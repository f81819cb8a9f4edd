/*
 * Static entry point that holds one implementation of each host service, starting from built-in
 * singletons, and exposes them through properties. Configure swaps in only the services set on the
 * options, and ResetToDefaults puts the built-in ones back. Version checks, the data folder path,
 * action running and editing, and clipboard access all go through these services or the loaded
 * Quicker assembly.
 */
namespace Quicker.PluginSdk.Host;

using System.Linq;

public static class QuickerHost
{
    /// <summary>
    /// ResetToDefaults calls Create for the cloud store, action runner and sharing service, rather
    /// than reusing these initial Instance values.
    /// </summary>
    private static IQuickerHostEnvironment _environment = QuickerHostEnvironment.Instance;
    private static IQuickerActionContextAccessor _context = QuickerActionContextAccessor.Instance;
    private static IQuickerVarStore _vars = QuickerVarStore.Instance;
    private static IQuickerSubprogramRunner _subprograms = QuickerSubprogramRunner.Instance;
    private static IQuickerCloudStore _cloud = ReflectionCloudStore.Instance;
    private static IQuickerNotifyService _notify = ReflectionNotifyService.Instance;
    private static IQuickerActionRunner _actions = QuickerActionRunner.Instance;
    private static IQuickerSharingService _sharing = QuickerSharingService.Instance;

    /// <summary>
    /// Follows whatever environment is currently configured, so Configure can change the result.
    /// </summary>
    public static bool IsHosted => Environment.IsHosted;

    public static IQuickerHostEnvironment Environment => _environment;

    public static IQuickerActionContextAccessor Context => _context;

    public static IQuickerVarStore Vars => _vars;

    public static IQuickerSubprogramRunner Subprograms => _subprograms;

    public static IQuickerCloudStore Cloud => _cloud;

    public static IQuickerNotifyService Notify => _notify;

    public static IQuickerActionRunner Actions => _actions;

    public static IQuickerSharingService Sharing => _sharing;

    /// <summary>
    /// Read again on each access. The value comes from the first loaded assembly named Quicker,
    /// matched case-insensitively, and is 0.0 when no such assembly is loaded.
    /// </summary>
    public static Version Version => AppDomain.CurrentDomain.GetAssemblies()
        .FirstOrDefault(assembly => string.Equals(
            assembly.GetName().Name,
            "Quicker",
            StringComparison.OrdinalIgnoreCase))?.GetName().Version ?? new Version(0, 0);

    public static void EnsureHosted()
    {
        if (!IsHosted)
        {
            throw new InvalidOperationException("This capability must run inside Quicker.");
        }
    }

    public static void EnsureVersion(string minimum, string? maximum = null)
    {
        Version? current = Version;
        Version required = Version.Parse(minimum);
        Version? maxVersion = maximum == null ? null : Version.Parse(maximum);
        if (maxVersion != null)
        {
            // Parts the maximum leaves out count as 0, so 1.5.0.0 passes a maximum of "1.5".
            maxVersion = new Version(maxVersion.Major, maxVersion.Minor, Math.Max(maxVersion.Build, 0), Math.Max(maxVersion.Revision, 0));
        }
        if (current < required || (maxVersion != null && current > maxVersion))
        {
            throw new InvalidOperationException(maxVersion == null
                ? $"Quicker {minimum} or later is required (current: {current})."
                : $"Quicker {minimum}–{maximum} is required (current: {current}).");
        }
    }

    /// <summary>
    /// The root is the user's Personal (Documents) folder plus Quicker. GetDataFolder("a", "b")
    /// yields Documents\Quicker\a\b.
    /// </summary>
    public static string GetDataFolder(params string[] subpath)
    {
        string root = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
            "Quicker");
        return subpath.Length == 0 ? root : Path.Combine(new[] { root }.Concat(subpath).ToArray());
    }

    /// <summary>
    /// With wait, this blocks and rethrows the first exception from the run. Without wait, a
    /// continuation that runs only on fault reads the task's Exception, which marks it observed;
    /// the failure does not reach the caller.
    /// </summary>
    public static void RunAction(
        string idOrNameOrSource,
        string? inputParam = null,
        bool wait = false,
        bool record = true)
    {
        Task task = Actions.RunAsync(idOrNameOrSource, inputParam, wait, record);
        if (wait)
        {
            task.GetAwaiter().GetResult();
            return;
        }

        task.ContinueWith(
            completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    public static void EditAction(string idOrNameOrSource)
    {
        Actions.Edit(idOrNameOrSource);
    }

    /// <summary>
    /// Null options are ignored, and each null property keeps the current service. A service can
    /// therefore be replaced but never cleared to null.
    /// </summary>
    public static void Configure(QuickerHostOptions options)
    {
        if (options == null)
        {
            return;
        }

        if (options.Environment != null)
        {
            _environment = options.Environment;
        }

        if (options.Context != null)
        {
            _context = options.Context;
        }

        if (options.Vars != null)
        {
            _vars = options.Vars;
        }

        if (options.Subprograms != null)
        {
            _subprograms = options.Subprograms;
        }

        if (options.Cloud != null)
        {
            _cloud = options.Cloud;
        }

        if (options.Notify != null)
        {
            _notify = options.Notify;
        }

        if (options.Actions != null)
        {
            _actions = options.Actions;
        }

        if (options.Sharing != null)
        {
            _sharing = options.Sharing;
        }
    }

    public static void ResetToDefaults()
    {
        _environment = QuickerHostEnvironment.Instance;
        _context = QuickerActionContextAccessor.Instance;
        _vars = QuickerVarStore.Instance;
        _subprograms = QuickerSubprogramRunner.Instance;
        _cloud = ReflectionCloudStore.Create();
        _notify = ReflectionNotifyService.Instance;
        _actions = QuickerActionRunner.Create();
        _sharing = QuickerSharingService.Create();
    }

    /// <summary>
    /// Forwards text reads and writes to QuickerClipboard.
    /// </summary>
    public static class Clipboard
    {
        public static string? GetText()
        {
            return QuickerClipboard.GetText();
        }

        public static void SetText(string text)
        {
            QuickerClipboard.SetText(text);
        }
    }
}

/// <summary>
/// Every property is optional; a null value leaves that service as it is when passed to
/// QuickerHost.Configure.
/// </summary>
public sealed class QuickerHostOptions
{
    public IQuickerHostEnvironment? Environment { get; set; }

    public IQuickerActionContextAccessor? Context { get; set; }

    public IQuickerVarStore? Vars { get; set; }

    public IQuickerSubprogramRunner? Subprograms { get; set; }

    public IQuickerCloudStore? Cloud { get; set; }

    public IQuickerNotifyService? Notify { get; set; }

    public IQuickerActionRunner? Actions { get; set; }

    public IQuickerSharingService? Sharing { get; set; }
}
