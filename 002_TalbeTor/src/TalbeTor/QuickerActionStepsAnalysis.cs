using System;
using System.Collections.Generic;

namespace TalbeTor
{
    /// <summary>
    /// 单行步骤展示（无图标前缀）：通过 IStepRunner 的 GetSummary 得到摘要。
    /// </summary>
    public sealed class QuickerStepLinePresentation
    {
        /// <summary> 动作的 Icon 字符串。 </summary>
        public string Icon { get; set; } = string.Empty;

        /// <summary> 动作名（IStepRunner.Name）。 </summary>
        public string Title { get; set; } = string.Empty;

        /// <summary> 步骤摘要：GetSummary，失败时回退 Name。 </summary>
        public string Summary { get; set; } = string.Empty;

        /// <summary> 单行展示文本。 </summary>
        public string DisplayText { get; set; } = string.Empty;

        /// <summary> [Name]: Summary 中后半部分；仅当摘要与名称不同时有值。 </summary>
        public string SummarySuffix { get; set; } = string.Empty;

        public bool Disabled { get; set; }
    }

    /// <summary>
    /// The default instance has zero counts and empty previews, which is what Analyze returns for
    /// data it cannot parse.
    /// </summary>
    public sealed class QuickerActionStepsAnalysis
    {
        public int StepCount { get; set; }

        public int VariableCount { get; set; }

        /// <summary>
        /// For example, 5 steps and 2 variables give "5 步 · 2 变量".
        /// </summary>
        public string StatsLabel => $"{StepCount} 步 · {VariableCount} 变量";

        /// <summary> 前若干行步骤摘要，已格式化为 DisplayText。 </summary>
        public IReadOnlyList<QuickerStepLinePresentation> PreviewLines { get; set; } =
            Array.Empty<QuickerStepLinePresentation>();

        /// <summary> 多行预览文本。 </summary>
        public string PreviewText { get; set; } = string.Empty;
    }
}
