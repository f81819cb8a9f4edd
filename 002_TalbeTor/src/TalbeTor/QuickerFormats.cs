/*
 * Holds string identifiers as static readonly fields, so code compares against these fields
 * instead of repeating the literals.
 */
namespace TalbeTor
{
    public static class QuickerFormats
    {
        public static readonly string QuickerActionSteps = "quicker-action-steps";

        public static readonly string QuickerActionItem = "quicker-action-item";

        public static readonly string QuickerActionDragItem = "quicker-action-drag-item";

        public static readonly string QuickerFAICON = "FA_ICON";

        public static readonly string QuickerCircleMenuDragItem = "circle_menu_drag_item";

        public static readonly string QuickerActionProPage = "Quicker.Common.ActionProfile";



        /// <summary>
        /// Holds the same value as QuickerActionProPage, so the two fields compare equal and either
        /// name matches the same identifier.
        /// </summary>
        public static readonly string QuickerActionProFile = "Quicker.Common.ActionProfile";
    }
}
