/*
 * Builds the stored two-line summary of an action clip, the title line and then the parameter
 * line, each ended by AppendLine's newline; a null argument leaves only its label.
 */
using System.Text;

namespace BetterClip.Model.Clip
{
    /// <summary>
    /// 组合动作剪贴的持久化文本摘要；不持有执行参数对象，也不接触剪贴执行状态。
    /// 下列布局保持历史兼容，每行以换行结束：
    ///
    /// <para>1. 动作：{actionTitle}</para>
    /// <para>2. 参数：{executeParam}</para>
    ///
    /// 此类型不可变且线程安全。
    /// </summary>
    public static class ActionClipSummaryPolicy
    {
        public static string Format(string actionTitle, string executeParam)
        {
            var summary = new StringBuilder();
            summary.AppendLine("动作：" + actionTitle);
            summary.AppendLine("参数：" + executeParam);
            return summary.ToString();
        }
    }
}
