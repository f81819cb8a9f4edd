/*
 * Two rich-text dialects, QQ and WeChat, pinned to integer values 0 and 1.
 */
namespace BetterClip.Model.Clip
{
    public enum ClipImRichDialect
    {
        QQ = 0,
        WeChat = 1
    }
}
