/*
 * Drives the plug-in's QuickerHost facades against the stub host. Actions and a sub-program are
 * seeded in AppState before the host is configured and a context is set. Each facade is then
 * called in turn: context snapshot, variables, action lookup and run, sub-program outputs, cloud
 * text and notifications. Last come the standalone helpers: expression evaluation, step summary,
 * variable parsing and TOTP.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Quicker.Common;
using Quicker.Domain;
using Quicker.Domain.Actions;
using Quicker.Domain.Actions.X.Storage;
using Quicker.PluginSdk.Expressions;
using Quicker.PluginSdk.Host;
using Quicker.Utilities;
using Quicker.Utilities.UI;
using TalbeTor;

// Does the host's part when an action calls into the plug-in: fills the stand-in host's store,
// marks the process hosted, hands over an action context, then calls the plug-in's jobs.
AppState.DataService.AddAction(new ActionItem { Id = "a1", Title = "Translate", TemplateId = "6f1c2a7e-0000-4000-8000-000000000001" });
// Unlike a1, a2 has no TemplateId, so the stub's resolver finds it only by the id a2 or the title
// Word count.
AppState.DataService.AddAction(new ActionItem { Id = "a2", Title = "Word count" });
// The stub's sub-program call returns only output variables: name takes the caller's input under
// that key, and greeting falls back to its default, Hello.
AppState.DataService.GlobalSubPrograms.Add(new SubProgram
{
    Id = "sp1",
    Name = "greet",
    Variables = { new ActionVariable { Key = "name", IsInput = true, IsOutput = true }, new ActionVariable { Key = "greeting", IsOutput = true, DefaultValue = "Hello" } },
});
QuickerHost.Configure(new QuickerHostOptions { Environment = new Hosted() });

// A null parent makes this a root context, and the null input parameter adds no quicker_in_param
// variable.
var context = new ActionExecuteContext(new ActionItem { Id = "a1", Title = "Translate" }, new PointTargetInfo { HWnd = (IntPtr)1234 }, AppState.AppServer, false, 0, null, null)
{
    ActionTrigger = TriggerType.Hotkey,
};
context.SetVarValue("count", 2);
context.SetVarValue("user", "Ann");
QuickerHost.Context.Set(context);

var snapshot = QuickerHost.Context.CurrentSnapshot;
Console.WriteLine($"Snapshot: action {snapshot.ActionId} '{snapshot.ActionTitle}', instance {snapshot.InstanceId}, window {snapshot.TargetWindowHandle}, {snapshot.TriggerChannel}, root {snapshot.IsRootContext}");

// Get returns object, so the stored 2 is unboxed to int, and 2 + 1 gives 3.
QuickerHost.Vars.Set("count", (int)QuickerHost.Vars.Get("count") + 1);
Console.WriteLine($"Variables: count = {context.GetVarValue("count")}, user = {QuickerHost.Vars.Get("user")}");

Console.WriteLine($"Found a2: {QuickerHost.Actions.Find("a2")?.Title}; listed: {string.Join(", ", QuickerHost.Actions.List().Select(x => x.Title))}");
QuickerHost.RunAction("Word count", "text", wait: true);
// The stub AppServer joins its recorded runs with newlines, one line for each run.
Console.WriteLine("Host ran: " + AppState.AppServer.GetRunningActionsInfo());

var outputs = QuickerHost.Subprograms.RunAsync("greet", new { name = "Ann" }).GetAwaiter().GetResult();
Console.WriteLine("Sub-program outputs: " + JsonConvert.SerializeObject(outputs));

QuickerHost.Cloud.SaveTextAsync("example-key", "saved at " + DateTime.UtcNow.ToString("HH:mm:ss")).GetAwaiter().GetResult();
Console.WriteLine("Cloud text: " + QuickerHost.Cloud.ReadTextAsync("example-key").GetAwaiter().GetResult());

QuickerHost.Notify.Success("Translated " + context.GetVarValue("count") + " items");
Console.WriteLine("Notifications: " + string.Join("; ", AppHelper.Shown.Select(x => x.Level + ": " + x.Message)));

// Copies the context's variables into a dictionary for the standalone evaluator.
var vars = context.GetVariables().ToDictionary(x => x.Key, x => x.Value);
Console.WriteLine($"Expressions: {StandaloneExpression.Execute("$={count} * 10", vars)}, {StandaloneExpression.Execute("$$Hi {user}", vars)}");

// An if step with its own IfSteps gives the summary a nested level to show.
var steps = JsonConvert.SerializeObject(new
{
    Variables = new[] { new { Key = "text" } },
    Steps = new object[] { new { StepRunnerKey = "sys:getClipboardText" }, new { StepRunnerKey = "sys:if", IfSteps = new[] { new { StepRunnerKey = "sys:notify" } } } },
});
Console.WriteLine("Steps preview:\n  " + QuickerUtil.GetStepsSummary(steps).Replace("\n", "\n  "));

var variable = QuickerUtil.GenerateVar("int total -o");
Console.WriteLine($"Generated variable: {variable.Key} ({variable.Type}), output {variable.IsOutput}");
Console.WriteLine("TOTP code: " + QuickerUtil.AuthenticateTOtp("JBSWY3DPEHPK3PXP"));

/// <summary>
/// An environment whose IsHosted is always true, passed to Configure above.
/// </summary>
internal sealed class Hosted : IQuickerHostEnvironment
{
    public bool IsHosted => true;
}
