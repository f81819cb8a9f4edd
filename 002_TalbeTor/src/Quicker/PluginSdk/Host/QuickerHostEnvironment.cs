/*
 * Reports whether the entry assembly's simple name is exactly "Quicker", compared ordinally and
 * case-sensitively. A null entry assembly gives false, and the check runs again on every access.
 */
using System;
using System.Reflection;

namespace Quicker.PluginSdk.Host
{
    public sealed class QuickerHostEnvironment : IQuickerHostEnvironment
    {
        public static QuickerHostEnvironment Instance { get; } = new QuickerHostEnvironment();

        public bool IsHosted =>
            string.Equals(Assembly.GetEntryAssembly()?.GetName().Name, "Quicker", StringComparison.Ordinal);
    }
}
