/*
 * Defines template id values as static readonly strings in GUID text form. ActionItem carries a
 * TemplateId property, which ActionDataHelper copies when mapping actions, and these ids can be
 * matched against it. The fields are static readonly rather than const, so each value is read from
 * this class at run time instead of being copied into the code that uses it.
 */
namespace TalbeTor
{

    public static class ActionTemplateId
    {
        /// <summary>
        /// C# accepts this identifier as written, and code has to refer to it by exactly this name.
        /// </summary>
        public static readonly string 集锦 = "44f708d3-3dc6-4b6e-194c-08d95b8499a1";
        public static readonly string ZHICHANG2 = "6bab459b-dc42-4cd4-f69c-08d816b48b3b";
        public static readonly string ZHISOU = "152618d3-6c3c-49e8-afef-08d8f6743496";
        /// <summary>
        /// 剪贴板动作
        /// </summary>
        public static readonly string CLIP = "9ec53d43-5539-4571-6886-08d8c752bfcb";

        /// <summary>
        /// 剪贴板动作(test)
        /// </summary>
        public static readonly string CLIP_TEST = "b046f02b-e1d4-4537-47e2-08da210a63ca";
        /// <summary>
        /// 三相控制面板
        /// </summary>
        public static readonly string PANEL3 = "4b3b6a69-15b9-4ca1-447b-08da37d44e37";
        /// <summary>
        /// 万能书签菜单
        /// </summary>
        public static readonly string MENU_BOOKMARKS = "a50d39ba-b07c-459e-347c-08da7d9afa4f";
        /// <summary>
        /// 多功能窗口菜单
        /// </summary>
        public static readonly string MENU_WINDOW = "c3336884-f4cb-46b9-da4e-08da76a0d1ac";
        /// <summary>
        /// 近期文件菜单
        /// </summary>
        public static readonly string MENU_FILE = "5042d4d2-2979-4fff-4a25-08da404596c9";
        /// <summary>
        /// 自定义重新打开菜单（以文件夹为例）
        /// </summary>
        public static readonly string MENU_REOPEN = "347689f7-7bab-42b7-1b75-08da8ae0e8b9";
        /// <summary>
        /// 文本操作菜单
        /// </summary>
        public static readonly string MENU_TEXT = "54dc3640-79ab-4223-a073-08da8515cad0";
        /// <summary>
        /// 收藏改装器
        /// </summary>
        public static readonly string FAVOR_ADDER = "51fc92f5-10c2-41f7-1c7c-08d95d50ce36";
    }
}
