/*
 * Wraps a host cloud-state object reached only by reflection. The type and its two text methods
 * are looked up once in static fields, and Create builds the instance or falls back to
 * Unavailable. Reads turn blank values and missing-key errors into null, writes map null to an
 * empty string, and a delete is a save of DeleteSentinel. The cancellation token is checked only
 * before each call starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Quicker.PluginSdk.Host
{
    /// <summary>
    /// <c>Quicker.Public.CloudState</c> API 包装。
    /// 使用反射以与 quicker 宿主解耦。
    /// </summary>
    public sealed class ReflectionCloudStore : IQuickerCloudStore
    {
        /// <summary>
        /// DeleteTextAsync stores this value under the key. TryReadTextAsync does not compare
        /// results against it.
        /// </summary>
        public const string DeleteSentinel = "*NULL*";

        private static readonly Type CloudStateType = HostReflection.ResolveType("Quicker.Public.CloudState", "Quicker", "Quicker.Public");

        /// <summary>
        /// Overloads are matched by exact parameter types: (string, double) for reading and
        /// (string, string, double) for saving. If either method is absent, Create returns
        /// Unavailable.
        /// </summary>
        private static readonly MethodInfo ReadTextAsyncMethod =
            CloudStateType?.GetMethod("ReadTextAsync", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(double) }, null);

        private static readonly MethodInfo SaveTextAsyncMethod =
            CloudStateType?.GetMethod("SaveTextAsync", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string), typeof(string), typeof(double) }, null);

        /// <summary>
        /// Bound once when first touched; ResetToDefaults rebinds.
        /// </summary>
        public static IQuickerCloudStore Instance { get; } = Create();

        private readonly object _instance;

        private ReflectionCloudStore(object instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Returns the Unavailable object when the type or either method is missing, or when the
        /// parameterless constructor throws. Callers therefore always get a usable object and must
        /// test IsAvailable.
        /// </summary>
        public static IQuickerCloudStore Create()
        {
            if (CloudStateType == null || ReadTextAsyncMethod == null || SaveTextAsyncMethod == null)
            {
                return Unavailable.Instance;
            }

            try
            {
                var ins = Activator.CreateInstance(CloudStateType)
                          ?? throw new InvalidOperationException("Failed to construct CloudState.");
                return new ReflectionCloudStore(ins);
            }
            catch
            {
                return Unavailable.Instance;
            }
        }

        /// <summary>
        /// Create never passes null, so this is true for every instance built there; the
        /// Unavailable class reports false on its own.
        /// </summary>
        public bool IsAvailable => _instance != null;

        public async Task<string> TryReadTextAsync(string key, CancellationToken cancellationToken = default)
        {
            EnsureAvailable();
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Both host methods are called with the fixed extra argument 2.5.
                var task = (Task<string>)ReadTextAsyncMethod.Invoke(_instance, new object[] { key, 2.5d });
                var value = await task.ConfigureAwait(false);
                // Whitespace-only values are reported as absent; for example, "  " gives null, the
                // same as a missing key.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch (Exception ex) when (IsMissingKeyException(ex))
            {
                // Synchronous failures from Invoke arrive wrapped in TargetInvocationException,
                // which is why the filter walks the inner exceptions. Errors that are not about a
                // missing key still propagate.
                return null;
            }
        }

        public async Task<string> ReadTextAsync(string key, CancellationToken cancellationToken = default)
        {
            var value = await TryReadTextAsync(key, cancellationToken).ConfigureAwait(false);
            // An absent key and an empty stored value both read as an empty string here.
            return value ?? string.Empty;
        }

        public async Task SaveTextAsync(string key, string value, CancellationToken cancellationToken = default)
        {
            EnsureAvailable();
            cancellationToken.ThrowIfCancellationRequested();

            // A null value is saved as an empty string. Host errors surface either wrapped by
            // Invoke or from the awaited task.
            var task = (Task)SaveTextAsyncMethod.Invoke(_instance, new object[] { key, value ?? string.Empty, 2.5d });
            await task.ConfigureAwait(false);
        }

        public Task DeleteTextAsync(string key, CancellationToken cancellationToken = default)
        {
            // Uses the sentinel instead of a separate removal call, so a delete goes through the
            // same availability check and errors as a save.
            return SaveTextAsync(key, DeleteSentinel, cancellationToken);
        }

        private void EnsureAvailable()
        {
            if (!IsAvailable)
            {
                throw new InvalidOperationException("Quicker CloudState is not available in this process.");
            }
        }

        /// <summary>
        /// A TargetInvocationException wrapping KeyNotFoundException matches on its inner
        /// exception. Any exception whose message contains "key does not exist", in any case, also
        /// matches.
        /// </summary>
        private static bool IsMissingKeyException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is KeyNotFoundException)
                {
                    return true;
                }

                var message = current.Message;
                if (message.IndexOf("specified key does not exist", StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf("key does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returned when the cloud API cannot be bound. Reads complete with null or an empty
        /// string, while saves and deletes return tasks already faulted with
        /// InvalidOperationException instead of throwing at the call.
        /// </summary>
        private sealed class Unavailable : IQuickerCloudStore
        {
            public static Unavailable Instance { get; } = new Unavailable();

            public bool IsAvailable => false;

            public Task<string> TryReadTextAsync(string key, CancellationToken cancellationToken = default) =>
                Task.FromResult<string>(null);

            public Task<string> ReadTextAsync(string key, CancellationToken cancellationToken = default) =>
                Task.FromResult(string.Empty);

            public Task SaveTextAsync(string key, string value, CancellationToken cancellationToken = default) =>
                Task.FromException(new InvalidOperationException("Quicker CloudState is not available."));

            public Task DeleteTextAsync(string key, CancellationToken cancellationToken = default) =>
                Task.FromException(new InvalidOperationException("Quicker CloudState is not available."));
        }
    }
}
