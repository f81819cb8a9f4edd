/*
 * Base class for the plug-in tests. Its constructor clears the shared application state and host
 * settings, then configures the host with an environment that reports itself as hosted. Dispose
 * clears the current context and resets the host again. The helpers build execution contexts and
 * register actions in the shared data service. AppState and QuickerHost are static, so the
 * assembly attribute makes the tests run one at a time.
 */
using System;
using Quicker.Common;
using Quicker.Domain;
using Quicker.Domain.Actions;
using Quicker.PluginSdk.Host;
using Quicker.Utilities.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalbeTor.Tests
{
    /// <summary>
    /// Each test starts with an empty stand-in host and marks the process hosted, as a plug-in
    /// running inside the host is.
    /// </summary>
    public abstract class HostedTest : IDisposable
    {
        protected HostedTest()
        {
            // Reset before configuring, so no action or record from an earlier test is visible
            // here.
            AppState.Reset();
            QuickerHost.ResetToDefaults();
            QuickerHost.Configure(new QuickerHostOptions { Environment = new Hosted() });
        }

        public void Dispose()
        {
            // Clear the current context first, so a context set during a test cannot reach the
            // next one.
            QuickerHost.Context.Set(null);
            QuickerHost.ResetToDefaults();
        }

        protected static ActionExecuteContext NewContext(string id = "a1", ActionExecuteContext parent = null) =>
            new ActionExecuteContext(new ActionItem { Id = id, Title = "Title " + id }, new PointTargetInfo(), AppState.AppServer, false, 0, parent, null);

        protected static ActionItem AddAction(string id, string title = null, string templateId = null)
        {
            var action = new ActionItem { Id = id, Title = title ?? "Title " + id, TemplateId = templateId, Data = "{}" };
            AppState.DataService.AddAction(action);
            return action;
        }

        private sealed class Hosted : IQuickerHostEnvironment
        {
            public bool IsHosted => true;
        }
    }
}
