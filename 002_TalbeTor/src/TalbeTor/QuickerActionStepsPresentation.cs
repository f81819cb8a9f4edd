/*
 * Parses Quicker action-step JSON into ActionStepsDto and turns it into an analysis: a recursive
 * count of enabled steps, the variable count, one formatted line for each of the first four
 * top-level steps, and a multi-line preview text. Each line needs an IStepRunner for the step's
 * key. The runner comes from a step runner service found by reflection and cached in static
 * fields, with a static registry as fallback. The lookups catch exceptions and fall back to the
 * runner key, so a missing service or runner gives plainer lines rather than a failure.
 */
using Prilalio.Utils.Extension;
using Newtonsoft.Json;
using Quicker.Domain;
using Quicker.Domain.Actions.X.Storage;
using Quicker.Domain.Actions.X.StepRunners;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TalbeTor
{
    /// <summary>
    /// 解析 ActionStepsDto 并生成步骤预览；步骤可读摘要经 <see cref="IStepRunningInfo.GetSummary"/> 获取。
    /// </summary>
    public static class QuickerActionStepsPresentation
    {
        /// <summary>
        /// Applies to top-level steps only; nested If and Else steps are counted but never get a
        /// preview line.
        /// </summary>
        private const int PreviewLineLimit = 4;

        /// <summary>
        /// Omits null members when writing and skips unknown JSON members when reading.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// Set before resolution is attempted, so EnsureStepRunnerService does its work at most
        /// once, even when resolution fails or runs outside Quicker. TryGetRunner still re-resolves
        /// whenever _cachedStepRunnerService is null.
        /// </summary>
        private static bool _stepRunnerServiceInitialized;
        private static object _cachedStepRunnerService;

        /// <summary>
        /// Null or blank input gives null. If Json.NET throws, parsing falls back to
        /// TryJsonToObject, and the result of that fallback is returned as it stands.
        /// </summary>
        public static ActionStepsDto TryParse(string stepsData)
        {
            if (string.IsNullOrWhiteSpace(stepsData))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<ActionStepsDto>(stepsData, JsonSettings);
            }
            catch
            {
                // 回退到 JsonExtensions 解析
                return stepsData.TryJsonToObject<ActionStepsDto>();
            }
        }

        public static string Serialize(ActionStepsDto dto)
        {
            return JsonConvert.SerializeObject(dto, Formatting.None, JsonSettings);
        }

        /// <summary>
        /// Unparsable or empty input yields an analysis with zero counts, an empty line list and
        /// empty text, taken from the analysis type's defaults.
        /// </summary>
        public static QuickerActionStepsAnalysis Analyze(string stepsData)
        {
            var dto = TryParse(stepsData);
            if (dto == null)
            {
                return new QuickerActionStepsAnalysis();
            }

            var stepCount = CountStepsRecursive(dto.Steps);
            var varCount = dto.Variables?.Count ?? 0;
            // Disabled top-level steps still get preview lines, marked through Disabled, even
            // though the count skips them.
            var previewLines = (dto.Steps ?? Array.Empty<ActionStep>())
                .Take(PreviewLineLimit)
                .Select(PresentStep)
                .ToList();
            return new QuickerActionStepsAnalysis
            {
                StepCount = stepCount,
                VariableCount = varCount,
                PreviewLines = previewLines,
                PreviewText = BuildPreviewText(previewLines, stepCount, dto.Variables)
            };
        }

        /// <summary>
        /// A disabled step is skipped together with its whole branch. For [A, B disabled with three
        /// If steps, C with If [D] and Else [E disabled]], A counts 1, B and its children 0, C 1
        /// and D 1, giving 3.
        /// </summary>
        public static int CountStepsRecursive(IEnumerable<ActionStep> steps)
        {
            if (steps == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var step in steps)
            {
                if (step.Disabled)
                {
                    continue;
                }
                count++;
                count += CountStepsRecursive(step.IfSteps);
                count += CountStepsRecursive(step.ElseSteps);
            }
            return count;
        }

        /// <summary>
        /// The title falls back to the runner key, and the summary falls back to the title. With no
        /// runner for key k, both become k, so DisplayText is k and SummarySuffix is empty.
        /// </summary>
        public static QuickerStepLinePresentation PresentStep(ActionStep step)
        {
            EnsureStepRunnerService();
            var runner = TryGetRunner(step.StepRunnerKey);
            var title = runner?.Name;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = step.StepRunnerKey ?? string.Empty;
            }

            var icon = runner?.Icon ?? string.Empty;
            var summary = TryGetStepSummary(step, runner);
            if (string.IsNullOrWhiteSpace(summary))
            {
                summary = title;
            }

            return new QuickerStepLinePresentation
            {
                Icon = icon,
                Title = title,
                Summary = summary,
                DisplayText = FormatStepLine(title, summary),
                SummarySuffix = FormatSummarySuffix(title, summary),
                Disabled = step.Disabled
            };
        }

        /// <summary>
        /// For title Wait and summary Wait 2s the result is ": Wait 2s". An identical or blank
        /// summary gives "", so it matches FormatStepLine adding nothing after the title.
        /// </summary>
        public static string FormatSummarySuffix(string title, string summary)
        {
            if (string.IsNullOrWhiteSpace(summary) || string.Equals(summary, title, StringComparison.Ordinal))
            {
                return string.Empty;
            }
            return ": " + summary;
        }

        /// <summary>
        /// Uses the same ordinal equality test as FormatSummarySuffix: "Wait: Wait 2s" when the
        /// texts differ, just the title otherwise. A null title becomes "".
        /// </summary>
        public static string FormatStepLine(string title, string summary)
        {
            if (string.IsNullOrWhiteSpace(summary) || string.Equals(summary, title, StringComparison.Ordinal))
            {
                return title ?? string.Empty;
            }
            return $"{title}: {summary}";
        }

        /// <remarks>
        /// 使用 GetSummary 获取摘要，异常时回退到动作名。
        /// </remarks>
        private static string TryGetStepSummary(ActionStep step, IStepRunner runner)
        {
            // A null runner triggers one more lookup. PresentStep passes in the result of the same
            // lookup, so from there the retry repeats it.
            if (runner == null)
            {
                runner = TryGetRunner(step.StepRunnerKey);
            }
            if (runner == null)
            {
                return step.StepRunnerKey ?? string.Empty;
            }

            try
            {
                // GetSummary can return null, so the fallback chain goes summary, then runner
                // name, then key, then "".
                return runner.GetSummary(step) ?? runner.Name ?? step.StepRunnerKey ?? string.Empty;
            }
            catch
            {
                return runner.Name ?? step.StepRunnerKey ?? string.Empty;
            }
        }

        /// <summary>
        /// 解析并缓存 StepRunnerService，并尝试写入 <see cref="ActionStep"/> 的静态 StepRunnerService 属性。
        /// </summary>
        private static void EnsureStepRunnerService()
        {
            if (_stepRunnerServiceInitialized)
            {
                return;
            }
            _stepRunnerServiceInitialized = true;

            // Outside Quicker this returns with the flag already set, so this method never tries
            // again.
            if (!QuickerUtil.IsInQuicker)
            {
                return;
            }

            try
            {
                var service = ResolveStepRunnerService();
                if (service == null)
                {
                    return;
                }
                _cachedStepRunnerService = service;

                // Writes the resolved service into ActionStep's static property when it exists. A
                // missing property is skipped, and a failing write is caught below.
                var prop = typeof(ActionStep).GetProperty(
                    "StepRunnerService",
                    BindingFlags.Public | BindingFlags.Static);
                prop?.SetValue(null, service);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Tries the sources in order: the cache, ActionStep's static property, AppState's static
        /// StepRunnerService property, then AppState's generic GetService. The first non-null value
        /// wins, and any exception gives null.
        /// </summary>
        private static object ResolveStepRunnerService()
        {
            if (_cachedStepRunnerService != null)
            {
                return _cachedStepRunnerService;
            }

            if (!QuickerUtil.IsInQuicker)
            {
                return null;
            }

            try
            {
                var actionStepServiceProp = ReadActionStepRunnerServiceStatic();
                if (actionStepServiceProp != null)
                {
                    return actionStepServiceProp;
                }

                var statics = typeof(AppState).GetProperty(
                    "StepRunnerService",
                    BindingFlags.Public | BindingFlags.Static);
                var fromState = statics?.GetValue(null);
                if (fromState != null)
                {
                    return fromState;
                }

                return TryGetStepRunnerServiceFromAppState();
            }
            catch
            {
                return null;
            }
        }

        private static object ReadActionStepRunnerServiceStatic()
        {
            var prop = typeof(ActionStep).GetProperty(
                "StepRunnerService",
                BindingFlags.Public | BindingFlags.Static);
            return prop?.GetValue(null);
        }

        /// <summary>
        /// Finds the IStepRunnerService type by name in AppState's assembly. It then closes the
        /// first parameterless generic static GetService method over that type and invokes it. A
        /// missing type, a missing method or a throwing call gives null.
        /// </summary>
        private static object TryGetStepRunnerServiceFromAppState()
        {
            var t = typeof(AppState).Assembly.GetType(
                "Quicker.Domain.Actions.X.StepRunners.IStepRunnerService",
                throwOnError: false);
            if (t == null)
            {
                return null;
            }

            try
            {
                var method = typeof(AppState)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(m => string.Equals(m.Name, "GetService", StringComparison.Ordinal)
                        && m.IsGenericMethodDefinition
                        && m.GetParameters().Length == 0);
                if (method != null)
                {
                    return method.MakeGenericMethod(t).Invoke(null, null);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Null for a blank key or outside Quicker. Otherwise the service's GetRunner is tried
        /// first, and the static registry is tried when the service gives no runner or throws.
        /// </summary>
        private static IStepRunner TryGetRunner(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            if (!QuickerUtil.IsInQuicker)
            {
                return null;
            }

            EnsureStepRunnerService();
            try
            {
                // While nothing is cached, every lookup re-runs the full resolution chain.
                var svc = _cachedStepRunnerService ?? ResolveStepRunnerService();
                var fromServ = InvokeGetRunner(svc, key);
                if (fromServ != null)
                {
                    return fromServ;
                }
            }
            catch
            {
            }

            return TryGetRunnerFromRegistry(key);
        }

        /// <summary>
        /// Looks for a public instance GetRunner(string). A missing method, a thrown exception or a
        /// result that is not an IStepRunner gives null.
        /// </summary>
        private static IStepRunner InvokeGetRunner(object service, string key)
        {
            if (service == null)
            {
                return null;
            }

            try
            {
                var method = service.GetType().GetMethod(
                    "GetRunner",
                    BindingFlags.Public | BindingFlags.Instance,
                    binder: null,
                    new[] { typeof(string) },
                    modifiers: null);
                var raw = method?.Invoke(service, new object[] { key });
                return raw as IStepRunner;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same lookup against a public static GetRunner(string) on StepRunnerRegistry, found by
        /// name in IStepRunner's assembly.
        /// </summary>
        private static IStepRunner TryGetRunnerFromRegistry(string key)
        {
            try
            {
                var registry = typeof(IStepRunner).Assembly.GetType(
                    "Quicker.Domain.Actions.X.StepRunners.StepRunnerRegistry",
                    throwOnError: false);
                var m = registry?.GetMethod(
                    "GetRunner",
                    BindingFlags.Public | BindingFlags.Static,
                    binder: null,
                    new[] { typeof(string) },
                    modifiers: null);
                return m?.Invoke(null, new object[] { key }) as IStepRunner;
            }
            catch
            {
                return null;
            }
        }

        private static string BuildPreviewText(
            IReadOnlyList<QuickerStepLinePresentation> previewLines,
            int stepCount,
            IList<ActionVariable> variables)
        {
            // With no steps at all the text stays empty, even when variables exist.
            if (previewLines.Count == 0 && stepCount == 0)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var line in previewLines)
            {
                // A newline goes before each line except the first, so the text never starts with
                // a blank line.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }
                builder.Append(line.DisplayText);
            }

            // The total line appears only when some counted steps are not previewed, for example
            // 10 steps with 4 lines shows "… 共 10 步". Disabled preview lines are not counted.
            if (stepCount > previewLines.Count(line => !line.Disabled))
            {
                builder.AppendLine();
                builder.Append($"… 共 {stepCount} 步");
            }

            // Lists at most the first twelve non-blank keys, separated by two spaces. Thirty
            // variables still show only twelve names after "变量: ".
            var varKeys = variables?.Select(v => v.Key).Where(key => !string.IsNullOrWhiteSpace(key)).Take(12).ToList();
            if (varKeys != null && varKeys.Count > 0)
            {
                builder.AppendLine();
                builder.Append("变量: ");
                builder.Append(varKeys.JoinToString("  "));
            }

            // TrimEnd removes any trailing whitespace or newline left by the last appended part.
            return builder.ToString().TrimEnd();
        }
    }
}
