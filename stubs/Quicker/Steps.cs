// Stand-in for the automation host Quicker (a whole host program, not rebuilt): the action data,
// steps, sub-programs and the step runner lookup.
using System;
using System.Collections.Generic;
using Quicker.Domain.Actions.X.Storage;

namespace Quicker.Domain.Actions.X
{
    public class XAction
    {
        public bool LimitSingleInstance { get; set; }

        public string SummaryExpression { get; set; }

        public List<ActionVariable> Variables { get; set; } = new List<ActionVariable>();

        public IList<ActionStep> Steps { get; set; } = new List<ActionStep>();

        public List<SubProgram> SubPrograms { get; set; } = new List<SubProgram>();
    }
}

namespace Quicker.Domain.Actions.X.Storage
{
    public class ActionStepParam
    {
        public string VarKey { get; set; }

        public string Value { get; set; }
    }

    public class ActionStep
    {
        public string StepRunnerKey { get; set; }

        public Dictionary<string, ActionStepParam> InputParams { get; set; } = new Dictionary<string, ActionStepParam>();

        public Dictionary<string, string> OutputParams { get; set; } = new Dictionary<string, string>();

        public IList<ActionStep> IfSteps { get; set; }

        public IList<ActionStep> ElseSteps { get; set; }

        public string Note { get; set; }

        public bool Disabled { get; set; }

        public bool Collapsed { get; set; }

        public int DelayMs { get; set; }
    }

    public class ActionStepsDto
    {
        public List<ActionVariable> Variables { get; set; }

        public IList<ActionStep> Steps { get; set; }

        public List<SubProgram> SubPrograms { get; set; }
    }

    public class SubProgram
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime? LastEditTimeUtc { get; set; }

        public DateTime? ShareTimeUtc { get; set; }

        public IList<ActionStep> Steps { get; set; } = new List<ActionStep>();

        public List<SubProgram> SubPrograms { get; set; } = new List<SubProgram>();

        public List<ActionVariable> Variables { get; set; } = new List<ActionVariable>();
    }
}

namespace Quicker.Domain.Actions.X.StepRunners
{
    public interface IStepRunner
    {
        string Name { get; }

        string Icon { get; }

        string GetSummary(ActionStep step);
    }

    public class StepRunnerService
    {
        private readonly Dictionary<string, IStepRunner> _runners = new Dictionary<string, IStepRunner>();

        public IStepRunner GetRunner(string key) => key != null && _runners.TryGetValue(key, out var runner) ? runner : null;

        public void Register(string key, IStepRunner runner) => _runners[key] = runner;

        internal void Clear() => _runners.Clear();
    }
}
